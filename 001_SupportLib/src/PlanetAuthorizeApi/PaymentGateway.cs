/*
 * Builds and sends five kinds of gateway request: authorize, sale and credit for Amount, and
 * adding or updating a stored customer vault entry. Each method follows the same steps: base URL,
 * shared fields from AppendProperties, then a type or vault action and its own extra fields. Each
 * returns the reply dictionary from Process, which throws whenever the response field is not 1.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Security.Application;
using Encoder = Microsoft.Security.Application.Encoder;

namespace SupportLib.PlanetAuthorizeApi
{
    public class PaymentGateway : CommonProperties
    {

        public Dictionary<string, string> Authorize()
        {
            var queryString = new StringBuilder();
            queryString.Append("https://secure.planetauthorizegateway.com/api/transact.php?");
            AppendProperties(queryString);
            queryString.Append(string.Format("&type=auth"));
            // Amount is formatted with the invariant culture, so the decimal point is always a
            // period; for example, 12.50m becomes "12.50" under "G".
            queryString.Append(string.Format("&amount={0}", Encoder.UrlEncode(Amount.ToString("G", CultureInfo.InvariantCulture))));
            return Process(queryString.ToString());
        }

        public Dictionary<string, string> Sale()
        {
            var queryString = new StringBuilder();
            queryString.Append("https://secure.planetauthorizegateway.com/api/transact.php?");
            AppendProperties(queryString);
            queryString.Append(string.Format("&type=sale"));
            queryString.Append(string.Format("&amount={0}", Encoder.UrlEncode(Amount.ToString("G", CultureInfo.InvariantCulture))));
            return Process(queryString.ToString());
        }

        public Dictionary<string, string> Credit()
        {
            var queryString = new StringBuilder();
            queryString.Append("https://secure.planetauthorizegateway.com/api/transact.php?");
            AppendProperties(queryString);
            queryString.Append(string.Format("&type=credit"));
            queryString.Append(string.Format("&amount={0}", Encoder.UrlEncode(Amount.ToString("G", CultureInfo.InvariantCulture))));
            return Process(queryString.ToString());
        }

        public Dictionary<string, string> AddCustomer()
        {
            var queryString = new StringBuilder();
            queryString.Append("https://secure.planetauthorizegateway.com/api/transact.php?");
            AppendProperties(queryString);
            queryString.Append(string.Format("&customer_vault=add_customer"));
            // AppendProperties already writes customer_vault_id when it is non-empty, so the
            // parameter then appears twice in the body; when it is empty, only this copy is sent,
            // with an empty value.
            queryString.Append(string.Format("&customer_vault_id={0}", Encoder.UrlEncode(CustomerVaultId)));
            return Process(queryString.ToString());
        }

        public Dictionary<string, string> UpdateCustomer()
        {
            var queryString = new StringBuilder();
            queryString.Append("https://secure.planetauthorizegateway.com/api/transact.php?");
            AppendProperties(queryString);
            queryString.Append(string.Format("&customer_vault=update_customer"));
            // Same request shape as AddCustomer, differing only in the vault action.
            queryString.Append(string.Format("&customer_vault_id={0}", Encoder.UrlEncode(CustomerVaultId)));
            return Process(queryString.ToString());
        }
    }
}
