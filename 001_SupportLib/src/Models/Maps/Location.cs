/*
 * Binds lat and lng to non-nullable doubles, so a missing key reads as 0.
 */
using System.Runtime.Serialization;

namespace SupportLib.Models.Maps
{
    [DataContract]
    public class Location
    {
        [DataMember(Name = "lat")]
        public double Latitude { get; set; }
        [DataMember(Name = "lng")]
        public double Longitude { get; set; }
    }
}
