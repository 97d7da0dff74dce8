/*
 * Serializable contracts for a package listing. PackageData wraps a Files list, and each File
 * names an image file with an optional numeric timestamp.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract(Name = "PingData", Namespace = "http://www.jalnoza.com/JalnoZa/2011/06")]
    [Serializable]
    public class PackageData
    {
        [DataMember]
        public Files Files { get; set; }
    }

    [CollectionDataContract(Name = "Files", ItemName = "File", Namespace = "http://www.jalnoza.com/JalnoZa/2011/06")]
    [Serializable]
    public class Files : List<File>
    {

    }

    [DataContract(Namespace = "http://www.jalnoza.com/JalnoZa/2011/06")]
    [Serializable]
    public class File
    {
        [DataMember]
        public string ImageFile { get; set; }

        /// <summary>
        /// Because the member is not required, input without a timestamp still deserializes, and
        /// Timestamp stays 0.
        /// </summary>
        [DataMember(IsRequired = false)]
        public long Timestamp { get; set; }
    }
}
