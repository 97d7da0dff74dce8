using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization;
using System;
using System.Runtime.Serialization;

namespace SupportLib.MongoDB
{
    /// <summary>
    /// Base entity whose string Id is stored as a BSON ObjectId in the document id field and is
    /// written as "id" in data-contract output.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class MongoEntity : IMongoEntity
    {
        [DataMember(Name = "id")]
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
    }
}
