/*
 * Lookup tables that turn the gateway's numeric result codes, address verification codes and card
 * security code results into readable text. The tables are public static mutable fields, filled
 * once when the class is first used. Reply values come back from Process as strings, so a numeric
 * code must be parsed to an int before it is looked up in GatewayResponseCodes.
 */
using System.Collections.Generic;

namespace SupportLib.PlanetAuthorizeApi
{
    public static class ResponseCodes
    {
        /// <summary>
        /// Keys are grouped by hundreds: 100 approves, the 200s are declines, 300 is a gateway
        /// rejection, and the 400s are processor or configuration errors. Indexing a code that is
        /// not listed throws KeyNotFoundException, so TryGetValue suits codes that may be unknown.
        /// </summary>
        public static Dictionary<int,string> GatewayResponseCodes = new Dictionary<int, string>
        {
			{100, "Transaction was approved"},
			{200, "Transaction was declined by processor"},
			{201, "Do not honor"},
			{202, "Insufficient funds"},
			{203, "Over limit"},
			{204, "Transaction not allowed"},
			{220, "Incorrect payment data"},
			{221, "No such card user"},
			{222, "No card number on file with issuer"},
			{223, "Expired card"},
			{224, "Invalid expiration date"},
			{225, "Invalid card security code"},
			{240, "Call issuer for further information"},
			{250, "Pick up card"},
			{251, "Lost card"},
			{252, "Stolen card"},
			{253, "Fraudulent card"},
			{260, "Declined with further instructions available"},
			{261, "Declined - stop all recurring payments"},
			{262, "Declined - stop this recurring program"},
			{263, "Declined - update cardholder data available"},
			{264, "Declined - retry in a few days"},
			{300, "Transaction was rejected by gateway"},
			{400, "Transaction error returned by processor"},
			{410, "Invalid merchant configuration"},
			{411, "Merchant account is inactive"},
			{420, "Communication error"},
			{421, "Communication error with issuer"},
			{430, "Duplicate transaction at processor"},
			{440, "Processor format error"},
			{441, "Invalid transaction information"},
			{460, "Processor feature not available"},
			{461, "Unsupported card type"}
        };

        /// <summary>
        /// Several letters share one meaning, and the digit zero and the letter O both map to "AVS
        /// not available". Keys are case-sensitive, so a lowercase letter has no entry.
        /// </summary>
        public static Dictionary<string, string> AVSResponseCodes = new Dictionary<string, string>
        {
    		{ "", "No response"},
		    { "X", "Exact match, 9-character numeric ZIP" },
		    { "Y", "Exact match, 5-character numeric ZIP" },
		    { "D", "Exact match, 5-character numeric ZIP" },
		    { "M", "Exact match, 5-character numeric ZIP" },
		    { "A", "Address match only" },
		    { "B", "Address match only" },
		    { "W", "9-character numeric ZIP match only" },
		    { "Z", "5-character numeric ZIP match only" },
		    { "P", "5-character numeric ZIP match only" },
		    { "L", "5-character numeric ZIP match only" },
		    { "N", "No address or ZIP match" },
		    { "C", "No address or ZIP match" },
		    { "U", "Address unavailable" },
		    { "G", "Non-U.S. issuer does not participate" },
		    { "I", "Non-U.S. issuer does not participate" },
		    { "R", "Issuer system unavailable" },
		    { "E", "Not a mail/phone order" },
		    { "S", "Service not supported" },
		    { "0", "AVS not available" },
		    { "O", "AVS not available" }
        };

        /// <summary>
        /// Keyed by single letters and case-sensitive, like the address table; indexing a letter
        /// that is not listed throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> CVVResponseCodes = new Dictionary<string, string>
        {
            {"", "No response"},
            {"M", "CVV2/CVC2 match"},
            {"N", "CVV2/CVC2 no match"},
            {"P", "Not processed"},
            {"S", "Merchant has indicated that CVV2/CVC2 is not present on card"},
            {"U", "Issuer is not certified and/or has not provided Visa encryption keys"}
        };
        
    }
}
