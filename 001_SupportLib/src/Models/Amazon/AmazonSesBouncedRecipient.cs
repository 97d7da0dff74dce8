/*
 * A bounced recipient, identified only by its email address.
 */
namespace SupportLib.Models.Amazon
{
    public class AmazonSesBouncedRecipient
    {
        public string EmailAddress { get; set; }
    }
}
