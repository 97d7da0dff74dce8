/*
 * Wraps the location object found under the "location" key.
 */
using System.Runtime.Serialization;

namespace SupportLib.Models.Maps
{
    [DataContract]
    public class Geometry
    {
        [DataMember(Name = "location")]
        public Location Location { get; set; }
    }
}
