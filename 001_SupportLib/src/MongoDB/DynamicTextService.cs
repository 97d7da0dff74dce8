/*
 * Fetches one dynamic text record from a fixed database, matched by zone id only.
 */
using MongoDB.Driver;
using SupportLib.DataContracts;

namespace SupportLib.MongoDB
{
    public class DynamicTextService : EntityService<DynamicTextField>
    {
        public DynamicTextService() : base("adhawk")
        {

        }

        public DynamicTextField Get(string zoneId, string apiKey)
        {
            // Returns the first match, or the type's default value when no record has that zone
            // id.
            return MongoConnectionHandler.MongoCollection
                .Find(Builders<DynamicTextField>.Filter.Eq(r => r.ZoneId, zoneId)).FirstOrDefault();
        }
    }
}
