/*
 * Output section of the notification: the produced file's id, format, label, size, state,
 * location, duration and dimensions, plus upload error text.
 */
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract]
    public class ZencoderNotificationOutput
    {
        /// <summary>
        /// id is the only non-nullable member and is left 0 if missing. The two
        /// primary_upload_error members stay null unless the payload carries them.
        /// </summary>
        [DataMember]
        public long id { get; set; }

        [DataMember]
        public string format { get; set; }

        [DataMember]
        public string label { get; set; }

        [DataMember]
        public long? file_size_in_bytes { get; set; }

        [DataMember]
        public string state { get; set; }

        [DataMember]
        public string url { get; set; }

        [DataMember]
        public string primary_upload_error_message { get; set; }

        [DataMember]
        public string primary_upload_error_link { get; set; }

        [DataMember]
        public int? duration_in_ms { get; set; }

        [DataMember]
        public int? width { get; set; }

        [DataMember]
        public int? height { get; set; }
    }
}
