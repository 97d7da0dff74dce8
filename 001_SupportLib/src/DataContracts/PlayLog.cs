/*
 * Maps a play record to MongoDB with the short keys ts, did, fid, uid and key. All five values are
 * nullable, so any of them can be null.
 */
using System.Runtime.Serialization;
using System;
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
 
namespace SupportLib.DataContracts
{
    [DataContract]
    public class PlayLog : MongoEntity
    {
        [BsonElement("ts")]
        [DataMember(Name="ts")]
        public DateTime? Timestamp { get; set; }

        [BsonElement("did")]
        [DataMember(Name = "did")]
        public int? DeviceId { get; set; }

        [BsonElement("fid")]
        [DataMember(Name = "fid")]
        public int? FileId { get; set; }

        /// <summary>
        /// UserId is an int? here, while PingLog's user_id is a string.
        /// </summary>
        [BsonElement("uid")]
        [DataMember(Name = "uid")]
        public int? UserId { get; set; }
        [BsonElement("key")]
        [DataMember(Name = "key")]
        public string RegistrationKey { get; set; }

    }
}
