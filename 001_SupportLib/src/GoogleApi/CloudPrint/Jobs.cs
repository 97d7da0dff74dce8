/*
 * Reply to a jobs query: a success flag, a message and the list of returned Job entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.GoogleApi.CloudPrint
{
    [DataContract]
    public class Jobs
    {
        [DataMember]
        public bool success { get; set; }
        [DataMember]
        public string message { get; set; }

        [DataMember]
        public List<Job> jobs { get; set; }
    }
}
