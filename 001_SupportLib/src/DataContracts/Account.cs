/*
 * Carries one account's sign-in and profile details as twelve plain strings for data-contract
 * serialization, all under one fixed XML namespace.
 */
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    /// <summary>
    /// No member sets Order, so the data-contract serializer writes them alphabetically,
    /// BusinessName first and UserName last. None is required, so any absent member stays null.
    /// </summary>
    [DataContract(Namespace = "http://www.jalnoza.com/JalnoZa/2010/01")]
    public class Account
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string BusinessName { get; set; }

        [DataMember]
        public string City { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string Country { get; set; }

        [DataMember]
        public string Timezone { get; set; }

        [DataMember]
        public string PostalCode { get; set; }

        [DataMember]
        public string Phone { get; set; }


    }
}
