/*
 * Data contracts for a batch of commands. CommandData wraps a Commands list, and each Command
 * carries a name and a free-form string argument.
 */
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract(Name = "CommandData", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class CommandData
    {
        [DataMember]
        public Commands Commands { get; set; }
    }

    /// <summary>
    /// Serializes as a Commands element in which each entry is written as a Command item.
    /// </summary>
    [CollectionDataContract(Name = "Commands", ItemName = "Command", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class Commands : List<Command>
    {

    }

    [DataContract(Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class Command
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Arg { get; set; }
    }
}
