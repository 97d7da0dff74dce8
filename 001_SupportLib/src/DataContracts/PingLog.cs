/*
 * Maps one ping record to snake_case MongoDB fields and data-contract names: account, device, ping
 * type, dwell time, a smile value, position and an embedded User. Every number is nullable and may
 * be null; only Timestamp, which is not nullable, always holds a value.
 */
using System.Runtime.Serialization;
using System;
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
using MongoDB.Bson;

namespace SupportLib.DataContracts
{
    [DataContract]   
    public class PingLog : MongoEntity
    {
        [BsonElement("account_id")]
        [DataMember(Name = "account_id")]
        public int? AccountId { get; set; }

        [BsonElement("timestamp")]
        [DataMember(Name = "timestamp")]
        public DateTime Timestamp { get; set; }

        [BsonElement("device_id")]
        [DataMember(Name = "device_id")]
        public int? DeviceId { get; set; }

        [BsonElement("ping_type")]
        [DataMember(Name = "ping_type")]
        public int? PingType { get; set; }

        /// <summary>
        /// BsonIgnore keeps UserId out of MongoDB documents entirely, so it travels only through
        /// data-contract serialization, as user_id.
        /// </summary>
        [BsonElement("user_id")]
        [DataMember(Name = "user_id")]
        [BsonRepresentation(BsonType.ObjectId)]
        [BsonIgnore]
        public string UserId { get; set; }

        [BsonElement("dwell")]
        [DataMember(Name = "dwell")]
        public ulong? DwellTime { get; set; }

        [BsonElement("smile")]
        [DataMember(Name = "smile")]
        public int? Smile { get; set; }

        /// <summary>
        /// The whole User object is embedded as a subdocument under user, not referenced by an id.
        /// </summary>
        [BsonElement("user")]
        [DataMember(Name = "user")]
        public User User { get; set; }

        [BsonElement("latitude")]
        [DataMember(Name = "latitude")]
        public double? Latitude { get; set; }

        [BsonElement("longitude")]
        [DataMember(Name = "longitude")]
        public double? Longitude { get; set; }
    }   
}
