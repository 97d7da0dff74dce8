using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;

namespace SupportLib.MongoDB
{
    /// <summary>
    /// Stores DateTime values by ticks alone, without time zone conversion. Serialize relabels the
    /// value as UTC, so a local 10:00 is stored as 10:00Z. Deserialize relabels the result as
    /// Unspecified, giving back 10:00.
    /// </summary>
    public class MongoDateTimeSerializer : DateTimeSerializer
    {
        public override DateTime Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            var utcDate = base.Deserialize(context, args);
            return new DateTime(utcDate.Ticks, DateTimeKind.Unspecified);
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateTime value)
        {
            var utcDate = new DateTime(value.Ticks, DateTimeKind.Utc);
            base.Serialize(context, args, utcDate);
        }
    }
}
