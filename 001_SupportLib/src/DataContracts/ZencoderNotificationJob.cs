/*
 * Job section of the notification: a numeric id, a state and three timestamps kept as raw strings,
 * so deserialization parses no dates.
 */
using System.Runtime.Serialization;


namespace SupportLib.DataContracts
{
    [DataContract]
    public class ZencoderNotificationJob
    {
        [DataMember]
        public long id { get; set; }

        [DataMember]
        public string state { get; set; }

        [DataMember]
        public string created_at { get; set; }

        [DataMember]
        public string updated_at { get; set; }

        [DataMember]
        public string submitted_at { get; set; }
    }
}
