/*
 * Maps a ping record to MongoDB and data-contract fields. It holds a registration key and an
 * embedded copy of a previous entry's time and ping type.
 */
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
using System;
using System.Runtime.Serialization;


namespace SupportLib.DataContracts
{
    [DataContract]
    public class HistoricalPingLog:MongoEntity
    {
        [BsonElement("time")]
        [DataMember(Name = "time")]
        public DateTime Timestamp { get; set; }

        [BsonElement("reg_key")]
        [DataMember(Name = "reg_key")]
        public String RegistrationKey { get; set; }
        
        [BsonElement("type")]
        [DataMember(Name = "type")]
        public int? PingType { get; set; }

        /// <summary>
        /// Written as a nested subdocument under last. Its own keys reuse time and type, so the
        /// same key names appear at both levels of one document.
        /// </summary>
        [BsonElement("last")]
        [DataMember(Name="last")]
        public LastHistoricalPingLog Last { get; set; }


        [DataContract]
        public class LastHistoricalPingLog
        {
            [BsonElement("time")]
            [DataMember(Name = "time")]
            public DateTime Timestamp { get; set; }

            [BsonElement("type")]
            [DataMember(Name = "type")]
            public int? PingType { get; set; }
        }
    }
}
