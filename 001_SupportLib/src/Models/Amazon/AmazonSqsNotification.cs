/*
 * Plain holder for a notification's type and its message text.
 */
using SupportLib;

namespace SupportLib.Models.Amazon
{
    public class AmazonSqsNotification
    {
        public string Type { get; set; }

        public string Message { get; set; }
    }
}
