/*
 * Checks a reCAPTCHA response token with Google's siteverify service, using the secret key from
 * app settings, and maps the JSON reply onto this class's properties.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using Newtonsoft.Json;

namespace SupportLib
{
    public class ReCaptcha
    {
        private string m_Success;
        private List<string> m_ErrorCodes;

        public static string Validate(string EncodedResponse)
        {
            using var client = new WebClient();
            var privatekey = ConfigurationManager.AppSettings["RecaptchaSecretKey"];

            string result = client.DownloadString(
                string.Format("https://www.google.com/recaptcha/api/siteverify?secret={0}&response={1}", privatekey, EncodedResponse));

            // Json.NET fills Success and ErrorCodes from the success and error-codes members, and
            // a member missing from the reply leaves its property null.
            var obj = JsonConvert.DeserializeObject<ReCaptcha>(result);

            // Callers receive the success value as a string, not a bool.
            return obj.Success;
        }

        [JsonProperty("success")]
        public string Success
        {
            get
            {
                return m_Success;
            }

            set
            {
                m_Success = value;
            }
        }

        [JsonProperty("error-codes")]
        public List<string> ErrorCodes
        {
            get
            {
                return m_ErrorCodes;
            }

            set
            {
                m_ErrorCodes = value;
            }
        }
    }
}
