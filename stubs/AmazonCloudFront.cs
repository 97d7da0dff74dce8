// Stand-in for AWSSDK.CloudFront (not served here), with only what SupportLib.AwsApi.CloudFront
// calls. It refuses a batch whose Quantity is not the number of paths, as the service does, and
// records each invalidation in the outbox folder, $TMPDIR/aws-outbox, as {Id}.invalidation.
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.CloudFront.Model;
using Amazon.Runtime;
using Amazon.SimpleEmail;

namespace Amazon.CloudFront
{
    public class AmazonCloudFrontClient
    {
        public AmazonCloudFrontClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
        }

        public CreateInvalidationResponse CreateInvalidation(CreateInvalidationRequest request)
        {
            var paths = request.InvalidationBatch.Paths;
            if (paths.Quantity != paths.Items.Count)
                throw new AmazonServiceException("InconsistentQuantities: Quantity " + paths.Quantity + " does not match " + paths.Items.Count + " paths");

            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(AmazonSimpleEmailServiceClient.Outbox);
            var lines = new List<string> { request.DistributionId, request.InvalidationBatch.CallerReference };
            lines.AddRange(paths.Items);
            File.WriteAllLines(Path.Combine(AmazonSimpleEmailServiceClient.Outbox, id + ".invalidation"), lines);
            return new CreateInvalidationResponse { Id = id };
        }
    }
}

namespace Amazon.CloudFront.Model
{
    public class Paths
    {
        public int Quantity { get; set; }
        public List<string> Items { get; set; }
    }

    public class InvalidationBatch
    {
        public Paths Paths { get; set; }
        public string CallerReference { get; set; }
    }

    public class CreateInvalidationRequest
    {
        public string DistributionId { get; set; }
        public InvalidationBatch InvalidationBatch { get; set; }
    }

    public class CreateInvalidationResponse
    {
        public string Id { get; set; }
    }
}
