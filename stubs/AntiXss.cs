// Stand-in for the AntiXSS library (Microsoft.Security.Application), which no registry serves here:
// only the Encoder.UrlEncode that PaymentGateway, CommonProperties and SmsFinderApi call.
using System;

namespace Microsoft.Security.Application
{
    public static class Encoder
    {
        /// <summary>Percent-encodes every character outside the unreserved set; null gives empty.</summary>
        public static string UrlEncode(string input)
        {
            return input == null ? string.Empty : Uri.EscapeDataString(input);
        }
    }
}
