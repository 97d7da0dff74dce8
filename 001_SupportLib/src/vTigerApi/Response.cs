/*
 * Data contract for a reply envelope: a success flag plus result and error objects, each
 * serialized under its field name.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SupportLib.vTigerApi
{
    [DataContractAttribute]
    public class Response
    {
        [DataMember]
        public bool success;

        [DataMember]
        public Result result;

        [DataMember]
        public ErrorObject error;
    }
}
