using MongoDB.Bson.Serialization.Attributes;

using MongoDB.Bson;

namespace SupportLib.MongoDB
{
    /// <summary>
    /// The abstract definition of an entity.
    /// </summary>
    public interface IMongoEntity
    {
        /// <summary>
        /// The internal document identifier.
        /// </summary>
        string Id { get; set; }
    }
}
