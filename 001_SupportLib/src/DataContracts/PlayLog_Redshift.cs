/*
 * JSON-shaped play record with PlayLog's values under long snake_case keys, plus account_id and
 * utc_offset. JsonProperty and DataMember names match, so both serializers write the same keys.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [Serializable]
    [DataContract]
    public class PlayLog_Redshift
    {
        [JsonProperty(PropertyName = "account_id")]
        [DataMember(Name = "account_id")]
        public int? AccountId { get; set; }
        
        /// <summary>
        /// The timestamp is written under played_on rather than PlayLog's ts.
        /// </summary>
        [JsonProperty(PropertyName = "played_on")]
        [DataMember(Name = "played_on")]
        public DateTime? Timestamp { get; set; }
        
        [JsonProperty(PropertyName = "device_id")]
        [DataMember(Name = "device_id")]
        public int? DeviceId { get; set; }
        
        [JsonProperty(PropertyName = "file_id")]
        [DataMember(Name = "file_id")]
        public int? FileId { get; set; }
        
        [JsonProperty(PropertyName = "user_id")]
        [DataMember(Name = "user_id")]
        public int? UserId { get; set; }
        
        [JsonProperty(PropertyName = "reg_key")]
        [DataMember(Name = "reg_key")]
        public string RegistrationKey { get; set; }
        
        /// <summary>
        /// UtcOffset has no counterpart in PlayLog and stays null unless set.
        /// </summary>
        [JsonProperty(PropertyName = "utc_offset")]
        [DataMember(Name = "utc_offset")]
        public int? UtcOffset { get; set; }
    }
}
