using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.SimpleEmail;
using SupportLib;
using SupportLib.AwsApi;
using SupportLib.GoogleApi.CloudPrint;
using SupportLib.SmsFinderApi;

namespace SupportLibExample
{
    /// <summary>
    /// SupportLib's short example, run against the stand-ins: start stubs/web_services.py first
    /// (see the README). It sends one email, lists the printers, validates a captcha and sends an SMS.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Stubs.StandInRouting.Install(8780);

            SES.GenerateAccountWelcome("Jo", "jo@example.org", new Dictionary<string, string> { ["*|SUBJECT|*"] = "Welcome to Revel" });
            var sent = new DirectoryInfo(AmazonSimpleEmailServiceClient.Outbox).GetFiles("*.eml").OrderBy(f => f.LastWriteTimeUtc).Last();
            Console.WriteLine("Email delivered to the outbox: " + sent.FullName);

            var printers = new CloudPrint { UserName = "printer@example.org", Password = "print-pass" }.Printers;
            Console.WriteLine("Printers: " + (printers.success ? string.Join(", ", printers.printers.Select(p => p.id + " " + p.name)) : printers.message));

            Console.WriteLine("Captcha valid: " + ReCaptcha.Validate("captcha-token"));

            var done = new ManualResetEventSlim();
            new SmsFinder().Send("5550100", "Your table is ready", answer => { Console.WriteLine("SMS gateway: " + answer); done.Set(); });
            done.Wait(TimeSpan.FromSeconds(10));
        }
    }
}
