/*
 * Details of one bounce: its type and subtype, when it occurred, and which recipients bounced.
 */
using System;
using System.Collections.Generic;

namespace SupportLib.Models.Amazon
{
    public class AmazonSesBounce
    {
        public string BounceType { get; set; }

        public string BounceSubType { get; set; }

        public DateTime Timestamp { get; set; }

        public List<AmazonSesBouncedRecipient> BouncedRecipients { get; set; }
    }
}
