/*
 * Holds four strings for data-contract serialization: an activation code, a registration key, an
 * encrypted registration key and a device id. The contract uses a fixed name and namespace.
 */
using System.Runtime.Serialization;


namespace SupportLib.DataContracts
{
    [DataContract(Name = "ActivationData", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class ActivationData
    {
        [DataMember]
        public string ActivationCode { get; set; }

        [DataMember]
        public string RegistrationKey { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string EncryptedRegistrationKey { get; set; }  
    }
}
