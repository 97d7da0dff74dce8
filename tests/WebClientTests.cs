using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using SupportLib;
using SupportLib.GoogleApi.CloudPrint;
using SupportLib.PlanetAuthorizeApi;
using SupportLib.SignalHq.v1;
using SupportLib.SmsFinderApi;
using SupportLib.vTigerApi;
using Xunit;

namespace Tests
{
    /// <summary>Starts stubs/web_services.py and routes the clients' fixed hosts to it.</summary>
    public class WebStandIn : IDisposable
    {
        private readonly Process _server;

        public WebStandIn()
        {
            // Must run before anything touches System.Web.
            KeepAppConfig();
            // Port 8780 must match Install(8780) below and the URLs used by Approve and the
            // SmsFinder test.
            _server = RevelStandIn.StartStub("web_services.py", "--port 8780 " +
                "--google-user printer@example.org:print-pass --printer p1:Front --printer p2:Back " +
                "--mailchimp-list list1 --signalhq-list 7:VIP --vtiger-user admin:ACCESS_KEY_PLACEHOLDER");
            // Blocks until the first printed line, taken as the server being ready; unlike
            // RevelStandIn, there is no timeout.
            _server.StandardOutput.ReadLine();
            Stubs.StandInRouting.Install(8780);
        }

        /// <summary>
        /// Under Mono, System.Web's first use replaces the process's configuration system with its web
        /// one, which holds none of the test host's appSettings; the tests keep the host's own.
        /// </summary>
        public static void KeepAppConfig()
        {
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // Without that private field there is nothing to keep.
            if (field == null)
                return;
            // Reading a setting makes the host's configuration system load and fill the field.
            ConfigurationManager.AppSettings.Get(0);
            var own = field.GetValue(null);
            // This first use of System.Web is what swaps the configuration system; the next line
            // puts the host's one back.
            System.Web.HttpUtility.UrlEncode("a b");
            field.SetValue(null, own);
        }

        public void Approve(bool approve)
        {
            using (var client = new WebClient())
                client.UploadString("http://127.0.0.1:8780/stub/gateway/approve", approve ? "true" : "false");
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    public class WebClientTests : IClassFixture<WebStandIn>
    {
        private readonly WebStandIn _standIn;

        public WebClientTests(WebStandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void ReCaptcha_ValidatesTheToken()
        {
            // Validate returns the text of a boolean, so case is ignored.
            Assert.Equal("True", ReCaptcha.Validate("captcha-token"), ignoreCase: true);
            Assert.Equal("False", ReCaptcha.Validate("forged"), ignoreCase: true);
        }

        [Fact]
        public void MailChimp_SubscribesANewAddressOnce()
        {
            var api = new MailChimpApi();
            Func<string, string, bool> subscribe = (key, list) => api.ListSubscribe(key, list, "jo@example.org", "Jo", "Doe",
                "1 Main St", "Springfield", "IL", "62701", "US", "555-0100", "Jo's Diner");
            Assert.True(subscribe("mailchimp-key", "list1"));
            // The same address a second time gives false, as does a wrong key.
            Assert.False(subscribe("mailchimp-key", "list1"));
            Assert.False(subscribe("wrong-key", "list1"));
        }

        [Fact]
        public void CloudPrint_ListsPrintersSubmitsAFileAndAUrlAndQueriesJobs()
        {
            var printer = new CloudPrint { UserName = "printer@example.org", Password = "print-pass" };
            var printers = printer.Printers;
            Assert.True(printers.success);
            Assert.Equal(new[] { "p1", "p2" }, printers.printers.Select(p => p.id));

            var pdf = Path.Combine(RevelStandIn.NewFolder(), "receipt.pdf");
            File.WriteAllBytes(pdf, new byte[] { 37, 80, 68, 70, 45, 49 });
            var fileJob = printer.SubmitJob("p1", "Receipt", new Uri(pdf));
            Assert.True(fileJob.success);
            Assert.Equal("application/pdf", fileJob.contentType);
            Assert.Equal("file:6-bytes", fileJob.fileUrl);

            var urlJob = printer.SubmitJob("p1", "Menu", new Uri("http://menu.example/today.pdf"));
            // An http Uri is passed on as a URL rather than uploaded.
            Assert.Equal("http://menu.example/today.pdf", urlJob.fileUrl);

            var jobs = printer.QueryJobs("p1");
            // Jobs come back in submission order.
            Assert.Equal(new[] { fileJob.id, urlJob.id }, jobs.jobs.Select(j => j.id));

            var refused = new CloudPrint { UserName = "printer@example.org", Password = "wrong" };
            Assert.Equal("Authorization failed", refused.Printers.message);
            Assert.False(refused.QueryJobs("p1").success);
            Assert.Equal("Authorization failed", refused.SubmitJob("p1", "x", new Uri("http://a.example/")).message);
        }

        [Fact]
        public void PaymentGateway_ApprovesOnlyWhenSetAndKeepsTheVault()
        {
            var gateway = new PaymentGateway
            {
                Username = "gateway-user", Password = "gateway-password", CreditCardNumber = "4111111111111111",
                CreditCardExpiration = "1230", CVV = "999", FirstName = "Jo", Amount = 12.5m
            };

            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // 12,5 in this culture; the gateway takes 12.5
            var declined = Assert.Throws<PaymentGatewayException>(() => gateway.Sale());
            CultureInfo.CurrentCulture = culture;
            Assert.Equal("2", declined.Response["response"]);
            // response_code is parsed as an int and looked up in the gateway's code table.
            Assert.Equal("Transaction was declined by processor", ResponseCodes.GatewayResponseCodes[int.Parse(declined.Response["response_code"])]);

            _standIn.Approve(true);
            try
            {
                Assert.Equal("100", gateway.Authorize()["response_code"]);
                Assert.Equal("1", gateway.Sale()["response"]);
                Assert.Equal("1", gateway.Credit()["response"]);
            }
            finally
            {
                _standIn.Approve(false);
            }

            gateway.CustomerVaultId = "jo-1";
            Assert.Equal("jo-1", gateway.AddCustomer()["customer_vault_id"]);
            var update = new PaymentGateway { Username = "gateway-user", Password = "gateway-password", CustomerVaultId = "jo-1", City = "Springfield" };
            Assert.Equal("Customer Update Successful", update.UpdateCustomer()["responsetext"]);
            update.CustomerVaultId = "nobody";
            // An unknown vault id throws PaymentGatewayException carrying response_code 300.
            Assert.Equal("300", Assert.Throws<PaymentGatewayException>(() => update.UpdateCustomer()).Response["response_code"]);
        }

        [Fact]
        public void SignalHq_ListsSubscribesAndSends()
        {
            var api = new SignalHqApi();
            // List 7 is named VIP through --signalhq-list 7:VIP.
            Assert.Equal("VIP", api.GetLists().Single(l => l.Id == 7).Name);

            api.CreateSubscription(7, new Subscription
            {
                SubscriptionType = "sms",
                User = new SupportLib.SignalHq.v1.User { MobilePhone = "5550100", FirstName = "Jo", InternalId = 3, PIN = 1234 }
            });
            var subscription = api.GetSubscriptions(7).Single();
            Assert.Equal("5550100", subscription.User.MobilePhone);
            Assert.Equal(1234, subscription.User.PIN);

            api.SendMessage(7, new[] { "5550100" }, "Happy hour at 5");
            // A number with no subscription throws, as does an unknown list id.
            Assert.Throws<Exception>(() => api.SendMessage(7, new[] { "5559999" }, "Happy hour at 5"));
            Assert.Throws<Exception>(() => api.GetSubscriptions(8));
        }

        [Fact]
        public void SmsFinder_SendsTheMessageCutTo160()
        {
            var answers = new BlockingCollection<string>();
            // Each answer arrives through a callback, possibly on another thread; a
            // BlockingCollection with a 10 s wait takes it back.
            string Send(SmsFinder sms, string name)
            {
                sms.Send("5550100", new string('x', 300), a => answers.Add(name + ": " + a));
                Assert.True(answers.TryTake(out var answer, TimeSpan.FromSeconds(10)));
                return answer;
            }

            var finder = new SmsFinder();
            Assert.StartsWith("first: ID: ", Send(finder, "first"));
            Assert.StartsWith("second: ID: ", Send(finder, "second"));
            Assert.Equal("wrong: Err: 1", Send(new SmsFinder("sms-user", "wrong", new Uri("http://127.0.0.1:8780")), "wrong"));
            // Port 1 is unreachable; the callback still runs, with an empty answer instead of an
            // exception.
            Assert.Equal("unreachable: ", Send(new SmsFinder(new Uri("http://127.0.0.1:1")), "unreachable"));
            // Every send was answered exactly once.
            Assert.Empty(answers);
        }

        [Fact]
        public void VTiger_LogsInCreatesQueriesUpdatesAndLogsOut()
        {
            var crm = new vTiger();
            // An unknown user gives a null session rather than an exception.
            Assert.Null(crm.Login("stranger"));
            var session = crm.Login("admin");
            Assert.Equal("19x1", session.userId);

            crm.CreateLead(session, new Leads { firstname = "Jo", lastname = "Doe", company = "Diner" });
            crm.CreateContact(session, new Contacts { firstname = "Jo", lastname = "Doe" });
            crm.CreateInvoice(session, new Invoice { subject = "March", LineItems = new List<LineItem> { new LineItem { productid = "1", quantity = "2" } } });
            var account = crm.CreateAccount(session, new Accounts { accountname = "Diner", revel_portal_login = "jo" }).result;
            Assert.StartsWith("11x", account.id);

            crm.UpdateAccount(session, new Accounts { id = account.id, phone = "555-0100" });
            var stored = crm.RetrieveAccount(session, account.id).result;
            Assert.Equal("555-0100", stored.phone);
            // revel_portal_login is read back as cf_776.
            Assert.Equal("jo", stored.cf_776);
            Assert.Equal(account.id, crm.Query<List<Accounts>>(session, "select * from Accounts where accountname = 'Diner';").result.Single().id);
            crm.Describe(session, "Accounts");

            Assert.True(crm.Logout(session).success);
            // A session already logged out gives null.
            Assert.Null(crm.Logout(session));
        }
    }
}
