// Stand-in for AWSSDK.SimpleEmail (not served here), with only what SupportLib.AwsApi.SES calls.
// Nothing is sent: each message is delivered into the outbox folder, $TMPDIR/aws-outbox, as
// {MessageId}.eml (the raw MIME bytes of SendRawEmail) or {MessageId}.txt (SendEmail's fields).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceClient
    {
        public static readonly string Outbox = Path.Combine(Path.GetTempPath(), "aws-outbox");

        /// <summary>
        /// Credentials and region are ignored, unlike the SDK client, which signs each request with
        /// them.
        /// </summary>
        public AmazonSimpleEmailServiceClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
        }

        public SendRawEmailResponse SendRawEmail(SendRawEmailRequest request)
        {
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Outbox);
            File.WriteAllBytes(Path.Combine(Outbox, id + ".eml"), request.RawMessage.Data.ToArray());
            return new SendRawEmailResponse { MessageId = id };
        }

        public Task<SendEmailResponse> SendEmailAsync(SendEmailRequest request)
        {
            // The file is written before this returns, so the task is already complete; the SDK
            // sends the request over the network.
            var id = Guid.NewGuid().ToString("N");
            var text = new StringBuilder()
                .AppendLine("Source: " + request.Source)
                .AppendLine("Return-Path: " + request.ReturnPath)
                .AppendLine("To: " + string.Join(",", request.Destination.ToAddresses))
                .AppendLine("Bcc: " + string.Join(",", request.Destination.BccAddresses))
                .AppendLine("Subject: " + request.Message.Subject.Data)
                .AppendLine(request.Message.Body.Html != null ? "Html:" : "Text:")
                .Append((request.Message.Body.Html ?? request.Message.Body.Text).Data);
            Directory.CreateDirectory(Outbox);
            File.WriteAllText(Path.Combine(Outbox, id + ".txt"), text.ToString());
            return Task.FromResult(new SendEmailResponse { MessageId = id });
        }
    }
}

namespace Amazon.SimpleEmail.Model
{
    public class RawMessage
    {
        public MemoryStream Data { get; set; }
    }

    public class SendRawEmailRequest
    {
        public RawMessage RawMessage { get; set; }
    }

    public class SendRawEmailResponse
    {
        public string MessageId { get; set; }
    }

    public class Content
    {
        public Content(string data)
        {
            Data = data;
        }

        public string Data { get; set; }
    }

    public class Body
    {
        public Content Html { get; set; }
        public Content Text { get; set; }
    }

    public class Message
    {
        public Content Subject { get; set; }
        public Body Body { get; set; }
    }

    public class Destination
    {
        public List<string> ToAddresses { get; set; }
        public List<string> BccAddresses { get; set; }
    }

    public class SendEmailRequest
    {
        public string Source { get; set; }
        public string ReturnPath { get; set; }
        public Destination Destination { get; set; }
        public Message Message { get; set; }
    }

    public class SendEmailResponse
    {
        public string MessageId { get; set; }
    }
}
