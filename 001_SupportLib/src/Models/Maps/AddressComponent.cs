/*
 * Maps snake_case JSON keys (long_name, short_name, types) onto PascalCase properties through
 * DataMember names, so only those key names bind.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.Models.Maps
{
    [DataContract]
    public class AddressComponent
    {
        [DataMember(Name = "long_name")]
        public string LongName { get; set; }
        [DataMember(Name = "short_name")]
        public string ShortName { get; set; }
        [DataMember(Name = "types")]
        public List<string> Types { get; set; }
    }
}
