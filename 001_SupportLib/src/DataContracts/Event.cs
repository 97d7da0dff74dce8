/*
 * Maps an event record (time, device, event id and tag) to snake_case MongoDB fields and
 * data-contract names on top of MongoEntity.
 */
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
using System;
using System.Runtime.Serialization;


namespace SupportLib.DataContracts
{
    [DataContract]
    public class Event:MongoEntity
    {
        /// <summary>
        /// Timestamp is not nullable, so an unset value stays DateTime.MinValue and is stored that
        /// way.
        /// </summary>
        [BsonElement("timestamp")]
        [DataMember(Name="timestamp")]
        public DateTime Timestamp { get; set; }

        [BsonElement("device_id")]
        [DataMember(Name="device_id")]
        public int? DeviceId { get; set; }

        [BsonElement("event_id")]
        [DataMember(Name="event_id")]
        public string EventId { get; set; }

        [BsonElement("event_tag")]
        [DataMember(Name = "event_tag")]
        public string EventTag { get; set; }
    }
}
