/*
 * Groups one input, one output and one job section under keys with those exact names. Any section
 * whose key is absent stays null.
 */
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    //root object
    [DataContract]
    public class ZencoderNotificationData
    {
        [DataMember]
        public ZencoderNotifcationInput input { get; set; }

        [DataMember]
        public ZencoderNotificationOutput output { get; set; }

        [DataMember]
        public ZencoderNotificationJob job { get; set; }
    }
}
