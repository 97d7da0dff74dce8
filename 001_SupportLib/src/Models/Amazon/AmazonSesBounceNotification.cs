/*
 * Holds a notification's type string and its optional bounce details.
 */
namespace SupportLib.Models.Amazon
{
    public class AmazonSesBounceNotification
    {
        public string NotificationType { get; set; }

        public AmazonSesBounce Bounce { get; set; }
    }
}
