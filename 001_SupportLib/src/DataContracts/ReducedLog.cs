/*
 * Three MongoDB-mapped types make up one reduced ping record. ReducedLog keeps PingLog's
 * account_id, timestamp, device_id, ping_type and dwell keys. Instead of an embedded user, it
 * embeds a gender breakdown and an age breakdown as subdocuments. Each breakdown is a set of
 * nullable integers, one per category, so a category with no value is null rather than zero.
 */
using System.Runtime.Serialization;
using System;
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
using MongoDB.Bson;


namespace SupportLib.DataContracts
{
    [DataContract]
    public class ReducedLog:MongoEntity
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
        /// Written as a subdocument under gender, holding the male, female and unspecified values
        /// of ReducedLog_Gender.
        /// </summary>
        [BsonElement("gender")]
        [DataMember(Name = "gender")]
        public ReducedLog_Gender Gender { get; set; }

        /// <summary>
        /// Written as a subdocument under age, holding the eight ReducedLog_Age values.
        /// </summary>
        [BsonElement("age")]
        [DataMember(Name = "age")]
        public ReducedLog_Age Age { get; set; }

        /// <summary>
        /// Unsigned 64-bit and nullable, the same type as PingLog's DwellTime.
        /// </summary>
        [BsonElement("dwell")]
        [DataMember(Name = "dwell")]
        public ulong? DwellTime { get; set; }

    }

    [DataContract]
    public class ReducedLog_Gender:MongoEntity
    {
        [BsonElement("male")]
        [DataMember(Name = "male")]
        public int? Male { get; set; }

        [BsonElement("female")]
        [DataMember(Name = "female")]
        public int? Female { get; set; }

        [BsonElement("unspecified")]
        [DataMember(Name = "unspecified")]
        public int? Unspecified { get; set; }
    }
    /// <summary>
    /// The keys lt_18, 18_24, 25_30, 31_40, 41_50, 51_60, gt_60 and unknown serve as both
    /// BsonElement and DataMember names. Stored documents and serialized output therefore spell
    /// them identically, though the property names differ.
    /// </summary>
    [DataContract]
    public class ReducedLog_Age : MongoEntity
    {
        [BsonElement("lt_18")]
        [DataMember(Name = "lt_18")]
        public int? LessThan_18 { get; set; }

        [BsonElement("18_24")]
        [DataMember(Name = "18_24")]
        public int? From_18_24 { get; set; }

        [BsonElement("25_30")]
        [DataMember(Name = "25_30")]
        public int? From_25_30 { get; set; }

        [BsonElement("31_40")]
        [DataMember(Name = "31_40")]
        public int? From_31_40 { get; set; }

        [BsonElement("41_50")]
        [DataMember(Name = "41_50")]
        public int? From_41_50 { get; set; }

        [BsonElement("51_60")]
        [DataMember(Name = "51_60")]
        public int? From_51_60 { get; set; }

        [BsonElement("gt_60")]
        [DataMember(Name = "gt_60")]
        public int? Over_60 { get; set; }

        [BsonElement("unknown")]
        [DataMember(Name = "unknown")]
        public int? Unknown { get; set; }
    }
}
