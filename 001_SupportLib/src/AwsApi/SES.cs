/*
 * Builds and sends templated emails through Amazon SES. Each Generate method picks an HTML
 * template from Resource, a sender address and a display name, then hands them to Send_v2. Send_v2
 * has CreateMessage build a MIME message, writes it to memory and sends it as a raw email. Send is
 * a separate async path that sends a simple, non-MIME message to comma-split recipients with a
 * fixed blind copy.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;
using System.Configuration;

namespace SupportLib.AwsApi
{
    public class SES
    {
        public static void GenerateApproval(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_Approval_v2, "donotreply@mailer.example", "JalnoZa Media Approval Request", toAddr, toName, replacements);
        }

        /// <summary>
        /// This is the only wrapper that passes an attachment, which CreateMessage adds as a dated
        /// PDF receipt.
        /// </summary>
        public static void GenerateBillingStatement(string toName, string toAddr, Dictionary<string, string> replacements, Stream attachment)
        {
            Send_v2(Resource.HtmlEmail_BillingStatement_v2, "billing@mailer.example", "JalnoZa Billing", toAddr, toName, replacements, true, attachment);
        }

        public static void GeneratePaymentFailed(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_PaymentFailed_v2, "billing@mailer.example", "JalnoZa Billing", toAddr, toName, replacements);
        }

        public static void GenerateAccountOverdue(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_AccountOverdue_v2, "billing@mailer.example", "JalnoZa Billing", toAddr, toName, replacements);
        }

        public static void GenerateAccountTrialWarning(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_AccountTrialWarning_v2, "billing@mailer.example", "JalnoZa Billing", toAddr, toName, replacements);
        }

        public static void GenerateAccountExpired(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_AccountExpired_v2, "billing@mailer.example", "JalnoZa Billing", toAddr, toName, replacements);
        }

        public static void GenerateAccountWelcome(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_AccountWelcome_v2, "support@mailer.example", "JalnoZa", toAddr, toName, replacements);
        }

        public static void GenerateMediaApproval(string toName, string toAddr, Dictionary<string, string> replacements)
        {
            Send_v2(Resource.HtmlEmail_Approval_v2, "donotreply@mailer.example", "JalnoZa", toAddr, toName, replacements);
        }

        /// <summary>
        /// The replacements must contain the "*|SUBJECT|*" key, or the indexer throws
        /// KeyNotFoundException. That value becomes the subject and is also substituted into the
        /// body like every other key.
        /// </summary>
        public static MimeMessage CreateMessage(
            string template,
            string fromAddr, string fromName,
            string toAddr, string toName,
            Dictionary<string, string> replacements,
            bool html = true,
            Stream attachment = null)
        {
            var m = new MimeMessage();
            m.From.Add(new MailboxAddress(fromName, fromAddr));
            m.To.Add(new MailboxAddress(toName, toAddr));
            m.Subject = replacements["*|SUBJECT|*"];

            var msg = template;
            // Each key is replaced everywhere by plain string matching on the running result. For
            // example, "*|NAME|*" mapped to "Ann" turns "Hi *|NAME|*" into "Hi Ann". A value
            // containing a key that is enumerated later would itself be replaced.
            foreach (var key in replacements.Keys)
            {
                msg = msg.Replace(key, replacements[key]);
            }

            var bodyBuilder = new BodyBuilder();
            bodyBuilder.HtmlBody = msg;

            if (attachment != null)
            {
                // The file name uses local time, e.g. jalnoza-receipt-2024-03-05.pdf; the caller
                // keeps ownership of the stream.
                bodyBuilder.Attachments.Add(String.Format("jalnoza-receipt-{0}.pdf", DateTime.Now.ToString("yyyy-MM-dd")), attachment, new MimeKit.ContentType("application", "pdf"));
            }

            m.Body = bodyBuilder.ToMessageBody();

            return m;
        }

        /// <summary>
        /// Creates a new SES client on every call. It serializes the whole MIME message into a
        /// MemoryStream and passes that stream as the raw data. The stream is disposed only after
        /// the synchronous SendRawEmail call has returned.
        /// </summary>
        public static SendRawEmailResponse Send_v2(
            string template,
            string fromAddr, string fromName,
            string toAddr, string toName,
            Dictionary<string, string> replacements,
            bool html = true,
            Stream attachment = null)
        {
            // Setup AWS SES Client
            var ses = new AmazonSimpleEmailServiceClient(
                    ConfigurationManager.AppSettings["AWSAccessKey"],
                    ConfigurationManager.AppSettings["AWSSecretKey"],
                    RegionEndpoint.USEast1);

            var msg = CreateMessage(template, fromAddr, fromName, toAddr, toName, replacements, html, attachment);

            using (var stream = new MemoryStream())
            {
                msg.WriteTo(stream);

                var sendRequest = new SendRawEmailRequest
                {
                    RawMessage = new RawMessage
                    {
                        Data = stream
                    }
                };

                var result = ses.SendRawEmail(sendRequest);

                return result;
            }
        }

        /// <summary>
        /// Unlike Send_v2, this takes no recipient name and may address several recipients, because
        /// toAddr is split on commas: "a@x,b@y" gives two To addresses. It also needs the subject
        /// key in replacements.
        /// </summary>
        public static async Task<SendEmailResponse> Send(string template,
            string fromAddr, string fromName,
            string toAddr,
            Dictionary<string, string> replacements, bool html = true)
        {
            var msg = template;
            foreach (var key in replacements.Keys)
            {
                msg = msg.Replace(key, replacements[key]);
            }

            var ses = new AmazonSimpleEmailServiceClient(
                    ConfigurationManager.AppSettings["AWSAccessKey"],
                    ConfigurationManager.AppSettings["AWSSecretKey"],
                    RegionEndpoint.USEast1);

            var sendRequest = new SendEmailRequest
            {
                // The email address to which bounce notifications are to be forwarded.
                ReturnPath = fromAddr,
                Destination = new Destination
                {
                    BccAddresses = "alerts@mailer.example".Split(',').ToList(),
                    ToAddresses = toAddr.Split(',').ToList()
                },
                Source = String.Format("{0} <{1}>", fromName, fromAddr),
                Message = new Message
                {
                    Subject = new Content(replacements["*|SUBJECT|*"])
                }
            };

            // The html flag decides whether the substituted text goes into the HTML part or the
            // plain-text part of the body.
            if (html)
            {
                sendRequest.Message.Body = new Body
                {
                    Html = new Content(msg)
                };
            }
            else
            {
                sendRequest.Message.Body = new Body
                {
                    Text = new Content(msg)
                };
            }
        
            // Awaits the SDK's asynchronous send and returns its response to the caller.
            return await ses.SendEmailAsync(sendRequest);
        } 
    }
}
