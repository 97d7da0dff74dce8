/*
 * Flat ping record with no MongoDB mapping. JsonProperty and DataMember give identical snake_case
 * names, so Json.NET and data-contract serializers emit the same keys. It combines
 * HistoricalPingLog's time, reg_key, type and last with PingLog's account_id, device_id, dwell,
 * user and user_id.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [Serializable]
    [DataContract]
    public class PingLog_Redshift
    {
        [JsonProperty(PropertyName = "account_id")]
        [DataMember(Name = "account_id")]
        public int? AccountId { get; set; }

        /// <summary>
        /// Time is not nullable, so an unset value is written as DateTime.MinValue.
        /// </summary>
        [JsonProperty(PropertyName = "time")]
        [DataMember(Name = "time")]
        public DateTime Time { get; set; }

        [JsonProperty(PropertyName = "device_id")]
        [DataMember(Name = "device_id")]
        public int? DeviceId { get; set; }

        [JsonProperty(PropertyName = "reg_key")]
        [DataMember(Name = "reg_key")]
        public string RegistrationKey { get; set; }

        [JsonProperty(PropertyName = "type")]
        [DataMember(Name = "type")]
        public int? Type { get; set; }

        /// <summary>
        /// Serialized as a nested object under last, holding only time and type.
        /// </summary>
        [JsonProperty(PropertyName = "last")]
        [DataMember(Name = "last")]
        public LastPingLog_Redshift Last { get; set; }

        [DataContract]
        public class LastPingLog_Redshift
        {
            [JsonProperty(PropertyName = "time")]
            [DataMember(Name = "time")]
            public DateTime Time { get; set; }

            [JsonProperty(PropertyName = "type")]
            [DataMember(Name = "type")]
            public int? Type { get; set; }
        }

        [JsonProperty(PropertyName = "dwell")]
        [DataMember(Name = "dwell")]
        public ulong? DwellTime { get; set; }

        [JsonProperty(PropertyName = "user")]
        [DataMember(Name = "user")]
        public User User { get; set; }

        /// <summary>
        /// Here user_id is an ordinary string key in the output, with no ObjectId handling.
        /// </summary>
        [JsonProperty(PropertyName = "user_id")]
        [DataMember(Name = "user_id")]
        public string UserId { get; set; }
    }
}
