using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.Runtime;
using Amazon.SimpleEmail;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SupportLib;
using SupportLib.AwsApi;
using User = SupportLib.DataContracts.User;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SupportLibTests
    {
        [Fact]
        public void TruncateEx_CutsToMaxLengthWithEllipsis()
        {
            // 10 leaves 7 characters plus "...", "Hello w...".
            Assert.Equal("Hello w...", "Hello world, again".TruncateEx(10));
            // 11 − 3 = 8 characters, "Hello   ", whose trailing spaces are trimmed before the
            // ellipsis: "Hello...".
            Assert.Equal("Hello...", "Hello   world".TruncateEx(11));
            Assert.Equal("short", "short".TruncateEx(10));
            // A maxLength of 0, or of 3 which leaves no room beyond the ellipsis, returns the text
            // unchanged.
            Assert.Equal("unchanged text", "unchanged text".TruncateEx(0));
            Assert.Equal("unchanged text", "unchanged text".TruncateEx(3));
            Assert.Null(((string)null).TruncateEx(10));
        }

        [Fact]
        public void GetMimeType_LooksUpTheLowerCaseExtension()
        {
            // The extension is lowercased before lookup, so ".PNG" finds image/png.
            Assert.Equal("image/png", @"C:\Media\PHOTO.PNG".GetMimeType());
            Assert.Equal("application/unknown", "README".GetMimeType());
            Assert.Equal("application/unknown", "clip.unknownext".GetMimeType());
            Assert.Equal("application/unknown", "".GetMimeType());
        }

        [Fact]
        public void FirstDayOfMonth_DropsDayAndTime()
        {
            var first = new DateTime(2024, 3, 17, 13, 45, 0, DateTimeKind.Utc).FirstDayOfMonth();
            Assert.Equal(new DateTime(2024, 3, 1), first);
            // A Utc input comes back with Unspecified kind.
            Assert.Equal(DateTimeKind.Unspecified, first.Kind);
        }

        [Fact]
        public void CreateMessage_FillsTheTemplateAndNamesTheReceipt()
        {
            // "*|SUBJECT|*" fills the subject; other keys are plain text replacements through the
            // body, as "AdHawk" to "Revel".
            var replacements = new Dictionary<string, string> { ["*|SUBJECT|*"] = "Your statement", ["AdHawk"] = "Revel" };
            var message = SES.CreateMessage(Resource.HtmlEmail_BillingStatement_v2, "billing@mailer.example", "Billing",
                "jo@example.org", "Jo", replacements, true, new MemoryStream(new byte[] { 1, 2, 3 }));

            Assert.Equal("Your statement", message.Subject);
            Assert.Equal("Your latest Revel billing statement is available for your reference.", message.HtmlBody);
            // The receipt is named after the local date.
            Assert.Equal($"jalnoza-receipt-{DateTime.Now:yyyy-MM-dd}.pdf", message.Attachments.Single().ContentDisposition.FileName);
            // A replacement set without "*|SUBJECT|*" throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => SES.CreateMessage("x", "a@b.example", "A", "c@d.example", "C", new Dictionary<string, string>()));
        }

        [Fact]
        public void GenerateAndSend_DeliverIntoTheOutbox()
        {
            var replacements = new Dictionary<string, string> { ["*|SUBJECT|*"] = "Welcome aboard" };
            SES.GenerateAccountWelcome("Jo", "jo@example.org", replacements);
            // Earlier tests leave files in the outbox, so the newest .eml by write time is this
            // one.
            var raw = new DirectoryInfo(AmazonSimpleEmailServiceClient.Outbox).GetFiles("*.eml").OrderBy(f => f.LastWriteTimeUtc).Last();
            var text = File.ReadAllText(raw.FullName);
            Assert.Contains("Subject: Welcome aboard", text);
            Assert.Contains("support@mailer.example", text);

            // A comma-separated recipient string stays one To line, and a Bcc to alerts is added.
            var response = SES.Send("Hello *|NAME|*", "billing@mailer.example", "Billing", "a@example.org,b@example.org",
                new Dictionary<string, string> { ["*|SUBJECT|*"] = "Plain", ["*|NAME|*"] = "Jo" }, false).Result;
            var sent = File.ReadAllText(Path.Combine(AmazonSimpleEmailServiceClient.Outbox, response.MessageId + ".txt"));
            Assert.Contains("To: a@example.org,b@example.org", sent);
            Assert.Contains("Bcc: alerts@mailer.example", sent);
            Assert.EndsWith("Text:" + Environment.NewLine + "Hello Jo", sent);
        }

        [Fact]
        public void Invalidate_IsRecordedAndAWrongQuantityRefused()
        {
            CloudFront.Invalidate("DIST1", new List<string> { "/media/a.jpg", "/media/b.jpg" });
            var record = new DirectoryInfo(AmazonSimpleEmailServiceClient.Outbox).GetFiles("*.invalidation").OrderBy(f => f.LastWriteTimeUtc).Last();
            var lines = File.ReadAllLines(record.FullName);
            Assert.Equal("DIST1", lines[0]);
            // The first line holds the distribution id and paths follow from the third line; the
            // second line is not checked.
            Assert.Equal(new[] { "/media/a.jpg", "/media/b.jpg" }, lines.Skip(2));

            var client = new Amazon.CloudFront.AmazonCloudFrontClient("k", "s", Amazon.RegionEndpoint.USEast1);
            // A Quantity of 3 with one item is refused with AmazonServiceException.
            Assert.Throws<AmazonServiceException>(() => client.CreateInvalidation(new Amazon.CloudFront.Model.CreateInvalidationRequest
            {
                DistributionId = "DIST1",
                InvalidationBatch = new Amazon.CloudFront.Model.InvalidationBatch
                {
                    Paths = new Amazon.CloudFront.Model.Paths { Quantity = 3, Items = new List<string> { "/a" } },
                    CallerReference = "1"
                }
            }));
        }

        [Fact]
        public void UserJson_KeepsTheBirthDateAlone()
        {
            var json = JsonConvert.SerializeObject(new User { Name = "Jo", BirthDate = new DateTime(1990, 5, 17, 8, 30, 0) });
            // Only the date is written; 08:30 is dropped.
            Assert.Contains("\"birth_date\":\"1990-05-17\"", json);
            Assert.Equal(new DateTime(1990, 5, 17), JsonConvert.DeserializeObject<User>("{\"birth_date\":\"1990-05-17\"}").BirthDate);
        }

        [Fact]
        public void DataContractHashes_FollowTheirFields()
        {
            var at = new DateTime(2024, 3, 1, 9, 0, 0);
            var key = Guid.NewGuid();
            Assert.Equal(new SupportLib.Couchbase.PingLog { Timestamp = at, RegistrationKey = key, Type = 1 }.GetHashCode(),
                new SupportLib.Couchbase.PingLog { Timestamp = at, RegistrationKey = key, Type = 1 }.GetHashCode());
            Assert.NotEqual(new SupportLib.Couchbase.PingLog { Timestamp = at, Type = 1 }.GetHashCode(),
                new SupportLib.Couchbase.PingLog { Timestamp = at, Type = 2 }.GetHashCode());
            Assert.Equal(new SupportLib.Couchbase.PlayLog { Timestamp = at, FileId = 4 }.GetHashCode(),
                new SupportLib.Couchbase.PlayLog { Timestamp = at, FileId = 4 }.GetHashCode());
            Assert.NotEqual(new SupportLib.Couchbase.PlayLog { FileId = 4, UserId = 1 }.GetHashCode(),
                new SupportLib.Couchbase.PlayLog { FileId = 4, UserId = 2 }.GetHashCode());
            Assert.Equal(new SupportLib.DataContracts.Affidavit { FileId = 3, Timestamp = at }.GetHashCode(),
                new SupportLib.DataContracts.Affidavit { FileId = 3, Timestamp = at }.GetHashCode());
            // One tick apart gives a different hash, so Timestamp counts at full precision.
            Assert.NotEqual(new SupportLib.DataContracts.Affidavit { FileId = 3, Timestamp = at }.GetHashCode(),
                new SupportLib.DataContracts.Affidavit { FileId = 3, Timestamp = at.AddTicks(1) }.GetHashCode());
            var shadow = new SupportLib.DataContracts.ShadowEffectProperties { Direction = 315, Depth = 5, BlurRadius = 10, Opacity = 0.5, Color = "Black" };
            // Only BlurRadius differs and the hashes match, so BlurRadius is outside the hash
            // while Color is inside it.
            Assert.Equal(shadow.GetHashCode(), new SupportLib.DataContracts.ShadowEffectProperties { Direction = 315, Depth = 5, BlurRadius = 2, Opacity = 0.5, Color = "Black" }.GetHashCode());
            Assert.NotEqual(shadow.GetHashCode(), new SupportLib.DataContracts.ShadowEffectProperties { Direction = 315, Depth = 5, Opacity = 0.5, Color = "White" }.GetHashCode());
        }

        [Fact]
        public void ToDynamic_GivesTheDocumentAsJson()
        {
            var id = ObjectId.GenerateNewId();
            var doc = new BsonDocument { { "_id", id }, { "name", "screen" }, { "count", 3 } };
            var obj = (JObject)doc.ToDynamic();
            // The ObjectId comes out in extended JSON as {"$oid": "..."}.
            Assert.Equal(id.ToString(), (string)obj["_id"]["$oid"]);
            Assert.Equal("screen", (string)obj["name"]);
            Assert.Equal(3, (int)obj["count"]);
        }
    }
}
