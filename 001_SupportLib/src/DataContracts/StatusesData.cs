/*
 * Wraps a list of LinqToTwitter Status objects as one data contract with a fixed name and
 * namespace.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using LinqToTwitter;

namespace SupportLib.DataContracts
{
    [DataContract(Name = "StatusesData", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class StatusesData
    {
        [DataMember]
        public IList<Status> Statuses { get; set; }

    }
}
