/*
 * Status report contract holding a snapshot image, player and OS versions, CPU, memory and disk
 * usage, network identity, transfer counters, a type code, a registration key and an optional
 * position. It is marked both as a data contract and as [Serializable], so it can go through
 * either serialization path.
 */
using System;
using System.ServiceModel;
using System.Web;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract(Name = "PingData", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    [Serializable]
    public class PingData
    {
        /// <summary>
        /// Raw image bytes. In XML data-contract output a byte array is written as base64 text.
        /// </summary>
        [DataMember]
        public byte[] Snap { get; set; }

        [DataMember]
        public string PlayerVersion { get; set; }

        [DataMember]
        public string OSVersion { get; set; }

        [DataMember]
        public float CpuUsage { get; set; }

        [DataMember]
        public float MemoryUsage { get; set; }

        [DataMember]
        public string MacAddress { get; set; }

        [DataMember]
        public float DiskUsage { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public long BytesReceived { get; set; }

        [DataMember]
        public long TransferRate { get; set; }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public string RegistrationKey { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// Latitude and Longitude are nullable, so a report can leave out its position without
        /// sending zeros.
        /// </summary>
        [DataMember]
        public double? Latitude { get; set; }

        [DataMember]
        public double? Longitude { get; set; }
    }
}
