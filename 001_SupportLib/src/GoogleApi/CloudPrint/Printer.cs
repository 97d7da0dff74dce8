using System.Runtime.Serialization;

namespace SupportLib.GoogleApi.CloudPrint
{
    /// <summary>
    /// One printer of a search; its id is what SubmitJob and QueryJobs take.
    /// </summary>
    [DataContract]
    public class Printer
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string status { get; set; }
    }
}
