/*
 * Top level of a geocoding JSON reply: a status string and a list of results.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.Models.Maps
{
    [DataContract]
    public class GeoCode
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }
        [DataMember(Name = "results")]
        public List<GeoCodeResult> Results { get; set; }
    }
}
