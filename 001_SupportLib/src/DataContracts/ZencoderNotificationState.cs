/*
 * Carries a download URL, an output id and a label, typed like ZencoderNotificationOutput's url,
 * id and label.
 */
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract]
    public class ZencoderNotificationState
    {
        [DataMember]
        public string DownloadUrl { get; set; }

        [DataMember]
        public long OutputId { get; set; }

        [DataMember]
        public string Label { get; set; }
    }
}
