/*
 * Pairs a numeric file id with a source path and a generated path, serialized under the default
 * contract name and namespace.
 */
using System.Runtime.Serialization;


namespace SupportLib.DataContracts
{
    [DataContract]
    public class AsposeNotificationState
    {
        [DataMember]
        public int FileId { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string GeneratedFilePath { get; set; }    
    }
}
