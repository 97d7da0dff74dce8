/*
 * Holds a play record with a time and device, file and user ids. All of them are nullable and
 * mapped to short JSON names.
 */
using System;
using Newtonsoft.Json;

namespace SupportLib.Couchbase
{
    public class PlayLog
    {
        [JsonProperty("time")]
        public DateTime? Timestamp { get; set; }

        [JsonProperty("did")]
        public int? DeviceId { get; set; }

        [JsonProperty("fid")]
        public int? FileId { get; set; }

        [JsonProperty("uid")]
        public int? UserId { get; set; }

        /// <summary>
        /// Combines the four properties with the same multiply-add scheme as PingLog. Each null
        /// contributes 0, and unchecked lets overflow wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;

            unchecked
            {
                hash = (((hash * 23 + Timestamp.GetHashCode()) * 23 + DeviceId.GetHashCode())
                    * 23 + FileId.GetHashCode()) * 23 + UserId.GetHashCode();
            }
            return hash;
        }
    }
}
