/*
 * Maps a device id and a floating-point value to MongoDB and data-contract fields. Either one may
 * be null.
 */
using System.Runtime.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;


namespace SupportLib.DataContracts
{
    [DataContract]
    public class Rating: MongoEntity
    {
        [BsonElement("device_id")]
        [DataMember(Name ="device_id")]
        public int? DeviceId { get; set; }
        [BsonElement("value")]
        [DataMember(Name="value")]
        public double? Value { get; set; }
    }
}
