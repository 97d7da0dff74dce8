/*
 * Sends a CloudFront cache invalidation for a list of paths in one distribution. Each call builds
 * a new client in the US East 1 region from the access and secret keys in app settings.
 */
using Amazon;
using Amazon.CloudFront;
using Amazon.CloudFront.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace SupportLib.AwsApi
{
    public class CloudFront
    {
        public static void Invalidate(string distributionId, List<string> files)
        {
            var client = new AmazonCloudFrontClient(
                 ConfigurationManager.AppSettings["AWSAccessKey"],
                 ConfigurationManager.AppSettings["AWSSecretKey"],
                 RegionEndpoint.USEast1);

            // Quantity must equal the number of entries in Items. CallerReference is the current
            // local tick count, so each separate request gets a new reference value.
            client.CreateInvalidation(new CreateInvalidationRequest
            {
                DistributionId = distributionId,
                InvalidationBatch = new InvalidationBatch
                {
                    Paths = new Paths
                    {
                        Quantity = files.Count,
                        Items = files
                    },
                    CallerReference = DateTime.Now.Ticks.ToString()
                }
            });
        }
    }
}
