// Routing for the stand-ins in stubs/web_services.py: sends the requests that SupportLib's clients make
// to their fixed hosts to the stand-in on 127.0.0.1 instead, keeping path and query, through
// WebRequest.RegisterPrefix (WebClient and HttpWebRequest both go through WebRequest.Create).
// A caller (a test, the example) installs it; no SupportLib file changes.
using System;
using System.Net;

namespace Stubs
{
    public static class StandInRouting
    {
        public static readonly string[] FixedHosts =
        {
            "https://www.google.com/",
            "http://us1.api.mailchimp.com/",
            "https://secure.planetauthorizegateway.com/",
            "https://app.signalhq.com/",
            "https://crm.example/"
        };

        public static void Install(int port)
        {
            foreach (var host in FixedHosts)
                WebRequest.RegisterPrefix(host, new Creator(port));
        }

        private class Creator : IWebRequestCreate
        {
            private readonly int _port;

            public Creator(int port)
            {
                _port = port;
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateDefault(new UriBuilder(uri) { Scheme = "http", Host = "127.0.0.1", Port = _port }.Uri);
            }
        }
    }
}
