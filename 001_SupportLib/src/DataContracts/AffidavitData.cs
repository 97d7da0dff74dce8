/*
 * Data contracts for a batch of affidavit records. AffidavitData wraps an Affidavits list, which
 * serializes as a collection of Affidavit items. Each item pairs a file id with a timestamp.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract(Name = "AffidavitData", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class AffidavitData
    {
        [DataMember]
        public Affidavits Affidavits { get; set; }
    }

    [DataContract(Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class Affidavit
    {
        [DataMember]
        public int FileId { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The hash is built from FileId and the timestamp's tick count through an anonymous type.
        /// Two affidavits with the same file and the same instant therefore hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return new { FileId, Timestamp.Ticks }.GetHashCode();
        }
    }

    [CollectionDataContract(Name = "Affidavits", ItemName = "Affidavit", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class Affidavits : List<Affidavit>
    {

    }
}
