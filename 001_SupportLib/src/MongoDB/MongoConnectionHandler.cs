/*
 * Opens a MongoDB collection for entity type T. It takes the connection string from the
 * MongoDBConnectionString app setting, authenticates against the given database, and turns write
 * acknowledgement off, so the server reports no write errors back.
 */
using MongoDB.Driver;
using System.Collections.Generic;
using System.Configuration;

namespace SupportLib.MongoDB
{
    public class MongoConnectionHandler<T> where T : IMongoEntity
    {
        public IMongoCollection<T> MongoCollection { get; private set; }

        public MongoConnectionHandler(string databaseName)
        {
            var settings = MongoClientSettings.FromUrl(new MongoUrl(ConfigurationManager.AppSettings["MongoDBConnectionString"]));
            settings.WriteConcern = WriteConcern.Unacknowledged;
            settings.Credentials = new List<MongoCredential>() { MongoCredential.CreateCredential(databaseName, "MONGO_USER", "MONGO_PASSWORD") };

            var client = new MongoClient(settings);
            var database = client.GetDatabase(databaseName);
            // The collection name is the lowercased type name plus "s", so PlayLog maps to
            // "playlogs". The driver fills in ids on insert.
            MongoCollection = database.GetCollection<T>(typeof(T).Name.ToLower() + "s", new MongoCollectionSettings { AssignIdOnInsert = true });
        }
    }
}
