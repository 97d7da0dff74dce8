/*
 * Holds a ping record mapped to short JSON property names, with a hash code that combines all
 * three properties.
 */
using System;
using Newtonsoft.Json;

namespace SupportLib.Couchbase
{
    public class PingLog
    {
        [JsonProperty("time")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("regKey")]
        public Guid? RegistrationKey { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// Mixes the fields with the multiply-by-23 pattern starting at 17. A null RegistrationKey
        /// contributes 0, and unchecked lets the arithmetic wrap on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;

            unchecked
            {
                hash = ((hash * 23 + Timestamp.GetHashCode()) * 23 + RegistrationKey.GetHashCode())
                    * 23 + Type.GetHashCode();
            }
            return hash;
        }
    }
}
