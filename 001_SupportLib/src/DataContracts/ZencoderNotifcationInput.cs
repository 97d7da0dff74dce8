/*
 * Mirrors the input section of the notification carried by ZencoderNotificationData. The members
 * are named in snake_case, so they match the incoming keys without any DataMember Name mapping.
 */
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract]
    public class ZencoderNotifcationInput
    {
        /// <summary>
        /// id is not nullable, so a payload without it leaves 0. Every other number or flag in this
        /// class is nullable and stays null when absent.
        /// </summary>
        [DataMember]
        public long id { get; set; }

        [DataMember]
        public int? audio_bitrate_in_kbps { get; set; }

        [DataMember]
        public string audio_codec { get; set; }

        [DataMember]
        public int? audio_sample_rate { get; set; }

        /// <summary>
        /// channels is read as a string, not a number.
        /// </summary>
        [DataMember]
        public string channels { get; set; }

        [DataMember]
        public int? duration_in_ms { get; set; }

        [DataMember]
        public long? file_size_in_bytes { get; set; }

        [DataMember]
        public string format { get; set; }

        [DataMember]
        public double? frame_rate { get; set; }

        [DataMember]
        public int? height { get; set; }

        [DataMember]
        public long? job_id { get; set; }

        [DataMember]
        public bool? privacy { get; set; }

        [DataMember]
        public string state { get; set; }

        [DataMember]
        public int? total_bitrate_in_kbps { get; set; }

        [DataMember]
        public string url { get; set; }

        [DataMember]
        public int? video_bitrate_in_kbps { get; set; }

        [DataMember]
        public string video_codec { get; set; }

        [DataMember]
        public int? width { get; set; }

        [DataMember]
        public string md5_checksum { get; set; }
    }
}
