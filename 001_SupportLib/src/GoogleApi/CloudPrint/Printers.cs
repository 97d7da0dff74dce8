/*
 * Reply to a printer search: a success flag, a message and a list of Printer entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.GoogleApi.CloudPrint
{
    [DataContract]
    public class Printers
    {
        [DataMember]
        public bool success { get; set; }
        [DataMember]
        public string message { get; set; }

        [DataMember]
        public List<Printer> printers { get; set; }
    }
}
