/*
 * Generic envelope of a Meta value of type U and a list of T, held in public fields. The fixed
 * Name gives every closed type the same contract name.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace SupportLib.DataContracts
{
    [DataContract(Name = "InstagramData", Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class InstagramData<T, U>
    {
        [DataMember]
        public U Meta;
        [DataMember]
        public IList<T> Data;
    }
}
