// Stand-in for the Microsoft.Http REST client (not served by any registry here), with only the
// members SignalHqApi calls. It hands each request on to WebRequest.Create, so a caller's
// WebRequest.RegisterPrefix reaches it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Microsoft.Http
{
    public class RequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public string ContentType { get; set; }

        public void Add(string name, string value)
        {
            Values[name] = value;
        }
    }

    public class HttpContent
    {
        private readonly byte[] _data;

        private HttpContent(byte[] data)
        {
            _data = data;
        }

        public static HttpContent Create(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return new HttpContent(copy.ToArray());
            }
        }

        public string ReadAsString()
        {
            return Encoding.UTF8.GetString(_data);
        }

        public Stream ReadAsStream()
        {
            return new MemoryStream(_data, false);
        }
    }

    public class HttpResponseMessage
    {
        public HttpStatusCode StatusCode { get; set; }
        public HttpContent Content { get; set; }
    }

    public class HttpClient : IDisposable
    {
        public RequestHeaders DefaultHeaders { get; } = new RequestHeaders();

        public HttpResponseMessage Get(string uri)
        {
            return Send("GET", uri, null);
        }

        public HttpResponseMessage Post(string uri, HttpContent content)
        {
            return Send("POST", uri, content);
        }

        private HttpResponseMessage Send(string method, string uri, HttpContent content)
        {
            var request = WebRequest.Create(uri);
            request.Method = method;
            foreach (var header in DefaultHeaders.Values)
                request.Headers[header.Key] = header.Value ?? string.Empty;
            if (DefaultHeaders.ContentType != null)
                request.ContentType = DefaultHeaders.ContentType;
            if (content != null)
            {
                using (var body = request.GetRequestStream())
                    content.ReadAsStream().CopyTo(body);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var stream = response.GetResponseStream())
            {
                return new HttpResponseMessage { StatusCode = response.StatusCode, Content = HttpContent.Create(stream) };
            }
        }

        public void Dispose()
        {
        }
    }
}
