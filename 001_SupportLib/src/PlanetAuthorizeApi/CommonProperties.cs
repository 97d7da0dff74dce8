/*
 * Holds the credential, card, billing and amount fields that payment gateway requests share. A
 * subclass starts a URL ending in a question mark, calls AppendProperties to add the shared
 * fields, appends its own parameters, and passes the whole string to Process. Process splits the
 * string back into address and body, posts it, and parses the ampersand-separated reply into a
 * dictionary. A reply whose response field is not 1 is thrown as a PaymentGatewayException that
 * carries the parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Security.Application;
using Encoder = Microsoft.Security.Application.Encoder;

namespace SupportLib.PlanetAuthorizeApi
{
    public class CommonProperties
    {
        public string Username { get; set; }
        public string Password { get; set; }
        
        public string CreditCardNumber { get; set; }
        public string CreditCardExpiration { get; set; }
        public string CVV { get; set; }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Company { get; set; }
        public string Fax { get; set; }
        public string PostalCode { get; set; }

        public decimal Amount { get; set; }
        public string CustomerVaultId { get; set; }

        /// <summary>
        /// Username and password are always written first, with no leading ampersand, so this must
        /// be called right after the question mark. Every other field is added only when it is
        /// non-empty, and each value is URL-encoded. Amount is not written here.
        /// </summary>
        protected void AppendProperties(StringBuilder url)
        {
            url.AppendFormat("username={0}", Encoder.UrlEncode(Username));
            url.AppendFormat("&password={0}", Encoder.UrlEncode(Password));
            if (!string.IsNullOrEmpty(CustomerVaultId)) url.AppendFormat("&customer_vault_id={0}", Encoder.UrlEncode(CustomerVaultId));
            if (!string.IsNullOrEmpty(CreditCardNumber)) url.AppendFormat("&ccnumber={0}", Encoder.UrlEncode(CreditCardNumber));
            if (!string.IsNullOrEmpty(CreditCardExpiration)) url.AppendFormat("&ccexp={0}", Encoder.UrlEncode(CreditCardExpiration));
            if (!string.IsNullOrEmpty(CVV)) url.AppendFormat("&cvv={0}", Encoder.UrlEncode(CVV));
            if (!string.IsNullOrEmpty(Address1)) url.AppendFormat("&address1={0}", Encoder.UrlEncode(Address1));
            if (!string.IsNullOrEmpty(Address2)) url.AppendFormat("&address2={0}", Encoder.UrlEncode(Address2));
            if (!string.IsNullOrEmpty(PostalCode)) url.AppendFormat("&zip={0}", Encoder.UrlEncode(PostalCode));
            if (!string.IsNullOrEmpty(FirstName)) url.AppendFormat("&firstname={0}", Encoder.UrlEncode(FirstName));
            if (!string.IsNullOrEmpty(LastName)) url.AppendFormat("&lastname={0}", Encoder.UrlEncode(LastName));
            if (!string.IsNullOrEmpty(City)) url.AppendFormat("&city={0}", Encoder.UrlEncode(City));
            if (!string.IsNullOrEmpty(State)) url.AppendFormat("&state={0}", Encoder.UrlEncode(State));
            if (!string.IsNullOrEmpty(Country)) url.AppendFormat("&country={0}", Encoder.UrlEncode(Country));
            if (!string.IsNullOrEmpty(Phone)) url.AppendFormat("&phone={0}", Encoder.UrlEncode(Phone));
            if (!string.IsNullOrEmpty(Company)) url.AppendFormat("&company={0}", Encoder.UrlEncode(Company));
            if (!string.IsNullOrEmpty(Fax)) url.AppendFormat("&fax={0}", Encoder.UrlEncode(Fax));
        }

        protected Dictionary<string, string> Process(string url)
        {
            using (var wc = new WebClient())
            {
                var separator = url.IndexOf('?');
                var address = separator >= 0 ? url.Substring(0, separator) : url;
                var body = separator >= 0 ? url.Substring(separator + 1) : string.Empty;
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var response = wc.UploadString(address, "POST", body).Split('&').ToList();
                var dict = new Dictionary<string, string>();
                response.ForEach(o =>
                {
                    // Each reply pair is split on '='. A pair with no '=' throws an index error,
                    // and a key that repeats makes Dictionary.Add throw.
                    var element = o.Split('=');
                    dict.Add(element[0], element[1]);
                });
                // A reply with no response key throws KeyNotFoundException here, before any
                // gateway exception is raised.
                if (dict["response"] != "1")
                {
                    throw new PaymentGatewayException() { Response = dict };
                }
                return dict;
            }
        }
    }

    /// <summary>
    /// Carries the full parsed reply so a caller can inspect the fields of a rejected request.
    /// </summary>
    public class PaymentGatewayException : Exception
    {
        public Dictionary<string, string> Response;
    }
}
