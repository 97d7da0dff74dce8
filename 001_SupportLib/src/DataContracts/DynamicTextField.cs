/*
 * Stores a text value keyed by zone and API key as a MongoEntity. It uses the same snake_case
 * names for BSON storage and data-contract serialization, so both forms match, and each field is
 * stored as a BSON string.
 */
using System;
using System.Runtime.Serialization;
using SupportLib.MongoDB;
using MongoDB.Bson.Serialization.Attributes;

using MongoDB.Bson;

namespace SupportLib.DataContracts
{
    [DataContract]
    public class DynamicTextField : MongoEntity
    {
        [BsonRepresentation(BsonType.String)]
        [BsonElement("zone_id")]
        [DataMember(Name = "zone_id")]
        public string ZoneId { get; set; }

        [BsonRepresentation(BsonType.String)]
        [BsonElement("api_key")]
        [DataMember(Name = "api_key")]
        public string ApiKey { get; set; }

        [BsonRepresentation(BsonType.String)]
        [BsonElement("value")]
        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
