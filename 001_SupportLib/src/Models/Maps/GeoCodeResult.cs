/*
 * One geocoding result: its address parts, the formatted address, and geometry holding the
 * location, each bound from its snake_case JSON key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.Models.Maps
{
    [DataContract]
    public class GeoCodeResult
    {
        [DataMember(Name = "address_components")]
        public List<AddressComponent> AddressComponents { get; set; }
        [DataMember(Name = "formatted_address")]
        public string FormattedAddress { get; set; }
        [DataMember(Name = "geometry")]
        public Geometry Geometry { get; set; }
    }
}
