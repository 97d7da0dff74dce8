/*
 * One print job as the service's JSON describes it, with JSON member names matching the lowercase
 * property names. CloudPrint also builds Job objects itself on failure, setting only success and
 * message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.GoogleApi.CloudPrint
{
    [DataContract]
    public class Job
    {
        [DataMember]
        public bool success { get; set; }
        [DataMember]
        public string message { get; set; }

        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string printerid { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public string contentType { get; set; }
        [DataMember]
        public string fileUrl { get; set; }
        [DataMember]
        public string ticketUrl { get; set; }
        [DataMember]
        public string createTime { get; set; }
        [DataMember]
        public string updateTime { get; set; }
        [DataMember]
        public string status { get; set; }
        [DataMember]
        public string errorCode { get; set; }
        [DataMember]
        public List<string> tags { get; set; }
    }
}
