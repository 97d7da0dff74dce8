/*
 * Maps a user's profile, contact details, categories, timestamps and messaging instance id to
 * snake_case MongoDB fields and data-contract names. Name, gender and birth date also carry
 * explicit Json.NET keys.
 */
using System.Runtime.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MongoDB.Bson;

namespace SupportLib.DataContracts
{
    [Serializable]
    [DataContract]
    public class User : MongoEntity
    {
        [BsonElement("name")]
        [JsonProperty(PropertyName ="name")]
        [DataMember(Name="name")]
        [BsonRepresentation(BsonType.String)]
        public string Name { get; set; }

        /// <summary>
        /// BsonRepresentation String makes the MongoDB driver store gender as a string value; a
        /// null gender stays null.
        /// </summary>
        [BsonElement("gender")]
        [DataMember(Name="gender")]
        [JsonProperty(PropertyName="gender")]
        [BsonRepresentation(BsonType.String)]
        public Gender? Gender { get; set; }

        /// <summary>
        /// DateOnly makes the MongoDB driver store only the date, and a value with a nonzero time
        /// of day cannot be written. Values come back with DateTimeKind.Unspecified. JSON goes
        /// through DateOnlyConverter instead.
        /// </summary>
        [BsonElement("birth_date")]
        [DataMember(Name="birth_date")]
        [JsonProperty(PropertyName="birth_date")]
        [JsonConverter(typeof(DateOnlyConverter))]
        [BsonDateTimeOptions(Kind = DateTimeKind.Unspecified, DateOnly = true)]
        public DateTime? BirthDate { get; set; }

        [BsonElement("categories")]
        [DataMember(Name = "categories")]
        public List<string> Categories { get; set; }

        [BsonElement("email_address")]
        [DataMember(Name = "email_address")]
        public string EmailAddress { get; set; }

        [BsonElement("phone")]
        [DataMember(Name = "phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Unlike BirthDate, these keep their time of day. The driver hands them back with
        /// DateTimeKind.Unspecified.
        /// </summary>
        [BsonElement("created_on")]
        [DataMember(Name="created_on")]
        [BsonDateTimeOptions(Kind = DateTimeKind.Unspecified)]
        public DateTime? CreatedOn { get; set; }

        [BsonElement("updated_on")]
        [DataMember(Name="updated_on")]
        [BsonDateTimeOptions(Kind = DateTimeKind.Unspecified)]
        public DateTime? UpdatedOn { get; set; }

        [BsonElement("gcm_instance_id")]
        [DataMember(Name="gcm_instance_id")]
        public string GcmInstanceId { get; set; }

        [BsonElement("profile_image_url")]
        [DataMember(Name="profile_image_url")]
        public string ProfileImageUrl { get; set; }
    }

  
}
