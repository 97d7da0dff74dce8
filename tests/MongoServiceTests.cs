using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SupportLib;
using SupportLib.DataContracts;
using SupportLib.MongoDB;
using Xunit;

namespace Tests
{
    /// <summary>Starts the MongoDB stand-in (stubs/mongo_server.py) where App.config points the services.</summary>
    public class MongoStandIn : IDisposable
    {
        private readonly Process _server;

        public MongoStandIn()
        {
            // The port and user must match what App.config gives the services.
            _server = RevelStandIn.StartStub("mongo_server.py", "--port 27017 --user MONGO_USER:MONGO_PASSWORD");
            _server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    public class Stamp : MongoEntity
    {
        [BsonSerializer(typeof(MongoDateTimeSerializer))]
        public DateTime At { get; set; }
    }

    public class MongoServiceTests : IClassFixture<MongoStandIn>
    {
        public MongoServiceTests(MongoStandIn standIn)
        {
        }

        // Writes are unacknowledged, so reads wait until the stand-in has taken them.
        private static void Exercise<T>(EntityService<T> service, string collection, Func<T> make, Action<T> change, Func<T, string> probe)
            where T : MongoEntity
        {
            // FullName is database and collection: "adhawk.users" is collection users in database
            // adhawk.
            Assert.Equal(collection, service.Collection.CollectionNamespace.FullName);
            var entity = service.Create(make());
            // Create fills in the Id of the entity it stores.
            Assert.NotNull(entity.Id);
            Wait.For(() => service.GetById(entity.Id) != null);
            change(entity);
            service.Update(entity);
            // probe turns the changed field into a string, so one comparison fits every entity
            // type.
            Wait.For(() => probe(service.GetById(entity.Id)) == probe(entity));
            service.Delete(entity.Id);
            Wait.For(() => service.GetById(entity.Id) == null);

            var batch = new[] { make(), make() };
            service.InsertBatch(batch);
            // InsertBatch gives each item its Id, which the check then reads back.
            Wait.For(() => batch.All(b => service.GetById(b.Id) != null));
        }

        private static async Task ExerciseAsync<T>(EntityService<T> service, Func<T> make, Action<T> change, Func<T, string> probe)
            where T : MongoEntity
        {
            var entity = await service.CreateAsync(make());
            Assert.NotNull(entity.Id);
            // Wait.For takes a synchronous predicate, so the async read is waited on with Result.
            Wait.For(() => service.GetByIdAsync(entity.Id).Result != null);
            change(entity);
            await service.UpdateAsync(entity);
            Wait.For(() => probe(service.GetByIdAsync(entity.Id).Result) == probe(entity));
            await service.DeleteAsync(entity.Id);
            Wait.For(() => service.GetByIdAsync(entity.Id).Result == null);

            var batch = new[] { make(), make() };
            await service.InsertBatchAsync(batch);
            Wait.For(() => batch.All(b => service.GetByIdAsync(b.Id).Result != null));
        }

        [Fact]
        public void EachService_CreatesGetsUpdatesDeletesAndInsertsBatches()
        {
            Exercise(new UserService(), "adhawk.users", () => new User { Name = "Jo", BirthDate = new DateTime(1990, 5, 17) }, u => u.Name = "Ann", u => u.Name);
            Exercise(new RatingService(), "adhawk.ratings", () => new Rating { DeviceId = 1, Value = 4.5 }, r => r.Value = 2, r => r.Value.ToString());
            Exercise(new EventService(), "adhawk.events", () => new Event { EventTag = "open", Timestamp = DateTime.UtcNow }, e => e.EventTag = "close", e => e.EventTag);
            Exercise(new HistoricalPingLogService(), "revel.historicalpinglogs",
                () => new HistoricalPingLog { RegistrationKey = "k1", Last = new HistoricalPingLog.LastHistoricalPingLog { PingType = 1 } },
                h => h.RegistrationKey = "k2", h => h.RegistrationKey);
            Exercise(new PlayLogService(), "revel.playlogs", () => new PlayLog { RegistrationKey = "k1", FileId = 3 }, p => p.FileId = 4, p => p.FileId.ToString());
            Exercise(new DynamicTextService(), "adhawk.dynamictextfields", () => new DynamicTextField { ZoneId = "z", Value = "a" }, d => d.Value = "b", d => d.Value);
        }

        [Fact]
        public async Task EachService_DoesTheSameAsynchronously()
        {
            await ExerciseAsync(new UserService(), () => new User { Name = "Jo" }, u => u.Name = "Ann", u => u.Name);
            await ExerciseAsync(new RatingService(), () => new Rating { Value = 1 }, r => r.Value = 5, r => r.Value.ToString());
            await ExerciseAsync(new EventService(), () => new Event { EventTag = "a" }, e => e.EventTag = "b", e => e.EventTag);
            await ExerciseAsync(new HistoricalPingLogService(), () => new HistoricalPingLog { PingType = 1 }, h => h.PingType = 2, h => h.PingType.ToString());
            await ExerciseAsync(new PlayLogService(), () => new PlayLog { UserId = 1 }, p => p.UserId = 2, p => p.UserId.ToString());
            await ExerciseAsync(new DynamicTextService(), () => new DynamicTextField { ApiKey = "a" }, d => d.ApiKey = "b", d => d.ApiKey);
        }

        [Fact]
        public async Task PlayLogGet_FiltersByKeysDatesAndNonEmptyLists()
        {
            var service = new PlayLogService();
            // A date far from now keeps records stamped with the current time by other tests out
            // of the range.
            var day = new DateTime(2031, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var logs = new[]
            {
                new PlayLog { RegistrationKey = "dev-a", Timestamp = day, FileId = 1, UserId = 10 },
                new PlayLog { RegistrationKey = "dev-a", Timestamp = day.AddDays(2), FileId = 2, UserId = 20 },
                new PlayLog { RegistrationKey = "dev-b", Timestamp = day.AddDays(1), FileId = 1, UserId = 20 },
                new PlayLog { RegistrationKey = "dev-c", Timestamp = day.AddDays(1), FileId = 1, UserId = 10 },
                new PlayLog { RegistrationKey = "dev-a", Timestamp = day.AddDays(3), FileId = 1, UserId = 10 }
            };
            service.InsertBatch(logs);
            Wait.For(() => logs.All(l => service.GetById(l.Id) != null));

            async Task<string[]> Get(int?[] files, int?[] users) =>
                (await service.Get(new[] { "DEV-A", "dev-b" }, day, day.AddDays(2), files, users)).Select(l => l.Id).OrderBy(i => i).ToArray();
            string[] Ids(params int[] i) => i.Select(n => logs[n].Id).OrderBy(x => x).ToArray();

            // Empty lists do not filter that field.
            Assert.Equal(Ids(0, 1, 2), await Get(new int?[0], new int?[0]));
            // File 1 keeps logs 0 and 2; log 1 has file 2.
            Assert.Equal(Ids(0, 2), await Get(new int?[] { 1 }, new int?[0]));
            // User 20 keeps logs 1 and 2.
            Assert.Equal(Ids(1, 2), await Get(new int?[0], new int?[] { 20 }));
            // Both filters hold together: only log 2 has file 1 and user 20.
            Assert.Equal(Ids(2), await Get(new int?[] { 1 }, new int?[] { 20 }));
        }

        [Fact]
        public void DynamicTextGet_GivesTheZoneRecordOrNull()
        {
            var service = new DynamicTextService();
            var zone = "zone-" + Guid.NewGuid().ToString("N");
            var field = service.Create(new DynamicTextField { ZoneId = zone, Value = "Now playing" });
            // The key does not select the record; any key finds the zone's record.
            Wait.For(() => service.Get(zone, "any key") != null);
            Assert.Equal(field.Id, service.Get(zone, "any key").Id);
            // An unknown zone gives null, not an exception.
            Assert.Null(service.Get("zone-none", "any key"));
        }

        [Fact]
        public void DateSerializer_KeepsTicksAndToDynamicReadsTheStoredDocument()
        {
            var collection = new MongoConnectionHandler<Stamp>("revel").MongoCollection;
            // Local kind on purpose: the serializer keeps the ticks and does not convert them to
            // UTC.
            var at = new DateTime(2024, 3, 1, 9, 0, 0, DateTimeKind.Local);
            var stamp = new Stamp { At = at };
            collection.InsertOne(stamp);
            Wait.For(() => collection.Find(s => s.Id == stamp.Id).Any());

            var back = collection.Find(s => s.Id == stamp.Id).Single().At;
            Assert.Equal(at.Ticks, back.Ticks);
            // The kind is not kept: the ticks come back as Unspecified.
            Assert.Equal(DateTimeKind.Unspecified, back.Kind);

            // The handler stores Stamp in the collection "stamps".
            var raw = collection.Database.GetCollection<BsonDocument>("stamps").Find(new BsonDocument("_id", ObjectId.Parse(stamp.Id))).Single();
            // The stored date is the same ticks read as UTC: 09:00 local on 1 March is stored as
            // 09:00Z, whatever the machine's zone.
            Assert.Equal(new DateTime(at.Ticks, DateTimeKind.Utc), raw["At"].ToUniversalTime());
            var obj = (JObject)raw.ToDynamic();
            // ToDynamic gives extended JSON: an ObjectId becomes {"$oid": ...} and a date becomes
            // {"$date": ...}.
            Assert.Equal(stamp.Id, (string)obj["_id"]["$oid"]);
            Assert.NotNull(obj["At"]["$date"]);
        }
    }
}
