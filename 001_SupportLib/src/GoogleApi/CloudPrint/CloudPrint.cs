/*
 * Client for a cloud printing HTTP API that lists printers, queries a printer's jobs and submits
 * jobs from URLs or local files. Every public operation first calls Authorize, which logs in with
 * UserName and Password and returns a token. The token is then sent as a GoogleLogin Authorization
 * header together with the X-CloudPrint-Proxy header. No token is cached, so each call makes its
 * own login round trip. JSON replies are read with DataContractJsonSerializer into Printers, Jobs
 * or Job. Failures come back as objects with success false rather than as exceptions.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Web;
using System.Linq;

namespace SupportLib.GoogleApi.CloudPrint
{
    public class CloudPrint
    {
        /// <summary>
        /// Turning off Expect100Continue through ServicePointManager is process-wide: it changes
        /// every later HTTP request in the application, not just this client's.
        /// </summary>
        public CloudPrint()
        {
            ServicePointManager.Expect100Continue = false;
            Source = "jalnoza-v1";
        }

        /// <summary>
        /// UserName and Password are read only by Authorize, where both are URL-encoded into the
        /// login query.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Sent as the X-CloudPrint-Proxy header and as the login source parameter. Unlike the
        /// credentials, it is inserted into the login URL without URL-encoding.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Authorizes on every read, then POSTs an empty form body to the search endpoint. A failed
        /// login returns a message. A request or parse failure returns the initial object with
        /// success false and no message.
        /// </summary>
        public Printers Printers
        {
            get
            {
                string authCode;

                if (!Authorize(out authCode))
                {
                    return new Printers { success = false, message = "Authorization failed" };
                }

                var response = new Printers { success = false };

                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.google.com/cloudprint/search?output=json");
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Headers.Add("X-CloudPrint-Proxy", Source);
                    httpWebRequest.Headers.Add("Authorization", "GoogleLogin auth=" + authCode);
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    httpWebRequest.ContentLength = 0;

                    using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            var jsonSerializer = new DataContractJsonSerializer(typeof(Printers));
                            // The reply text is re-encoded as UTF-16 bytes for the JSON serializer
                            // to read.
                            var memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(result));
                            response = jsonSerializer.ReadObject(memoryStream) as Printers;
                            return response;
                        }
                    }
                }
                catch (Exception)
                {
                    return response;
                }

            }
        }

        /// <summary>
        /// Sends a GET for one printer's jobs and parses the reply into Jobs. Any exception is
        /// turned into a Jobs object carrying the exception's message.
        /// </summary>
        public Jobs QueryJobs(string printerId)
        {
            string authCode;

            if (!Authorize(out authCode))
            {
                return new Jobs { success = false, message = "Authorization failed" };
            }

            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("Authorization", "GoogleLogin auth=" + authCode);
                    client.Headers.Add("X-CloudPrint-Proxy", Source);

                    var result = client.DownloadData(string.Format("https://www.google.com/cloudprint/jobs?printerid={0}&output=json", printerId));
                    var jsonSerializer = new DataContractJsonSerializer(typeof(Jobs));

                    using (var ms = new MemoryStream(result))
                    {
                        return jsonSerializer.ReadObject(ms) as Jobs;
                    }
                }
            }
            catch (Exception ex)
            {
                return new Jobs { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Chooses the upload path from the URI. File URIs send the bytes at LocalPath as a
        /// multipart upload, while any other URI is submitted as a URL job using OriginalString
        /// exactly as given.
        /// </summary>
        public Job SubmitJob(string printerId, string title, Uri documentUri)
        {
            if (documentUri.IsFile)
            {
                return PrintFile(printerId, title, documentUri.LocalPath);
            }
            else
            {
                return PrintUrl(printerId, title, documentUri.OriginalString);
            }
        }

        /// <summary>
        /// Returns true only if the login reply contains an Auth line. Any exception, including an
        /// error status that makes GetResponse throw, yields false and an empty authCode.
        /// </summary>
        protected bool Authorize(out string authCode)
        {
            bool returnStatus = false;
            authCode = string.Empty;

            string URL = string.Format("https://www.google.com/accounts/ClientLogin?accountType=HOSTED_OR_GOOGLE&Email={0}&Passwd={1}&service=cloudprint&source={2}", HttpUtility.UrlEncode(UserName), HttpUtility.UrlEncode(Password), Source);
            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)((HttpWebRequest)WebRequest.Create(URL)).GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        var outputString = streamReader.ReadToEnd();
                        // The reply is read as key=value lines. A line counts only if it splits
                        // into exactly two parts with the key Auth, so a value containing '=' is
                        // skipped. If several lines match, the last one wins.
                        foreach (string line in outputString.Split('\n'))
                        {
                            string[] data = line.Split('=');
                            if (data.Length == 2 && data[0] == "Auth")
                            {
                                authCode = data[1];
                                returnStatus = true;
                            }
                        }
                    }
                }
                return returnStatus;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts form fields with contentType "url" and an empty capabilities list, so the service
        /// fetches the document itself. The JSON reply becomes a Job.
        /// </summary>
        protected Job PrintUrl(string printerId, string title, string url)
        {
            string authCode;

            if (!Authorize(out authCode))
            {
                return new Job { success = false, message = "Authorization failed" };
            }

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Authorization", "GoogleLogin auth=" + authCode);
                    client.Headers.Add("X-CloudPrint-Proxy", Source);

                    NameValueCollection values = new NameValueCollection();
                    values.Add("capabilities", "{\"capabilities\":[]}");
                    values.Add("contentType", "url");
                    values.Add("title", title);
                    values.Add("content", url);

                    var result = client.UploadValues(string.Format("https://www.google.com/cloudprint/submit?printerid={0}&output=json", printerId), "POST", values);

                    var jsonSerializer = new DataContractJsonSerializer(typeof(Job));
                    using (var ms = new MemoryStream(result))
                    {
                        return jsonSerializer.ReadObject(ms) as Job;
                    }
                }
            }
            catch (Exception ex)
            {
                return new Job { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// The content type comes from GetContentType, and the form values are handed to the
        /// multipart SubmitJob. Any failure during upload or parsing, including a missing file,
        /// becomes a Job with success false and the exception message.
        /// </summary>
        protected Job PrintFile(string printerId, string title, string fileName)
        {
            string authCode;

            if (!Authorize(out authCode))
            {
                return new Job { success = false, message = "Authorization failed" };
            }

            try
            {
                NameValueCollection values = new NameValueCollection();
                values.Add("capabilities", "{\"capabilities\":[]}");
                values.Add("contentType", GetContentType(fileName));
                values.Add("title", title);

                var result = SubmitJob(printerId, fileName, title, values, authCode);
                var jsonSerializer = new DataContractJsonSerializer(typeof(Job));

                using (var ms = new MemoryStream(result))
                {
                    return jsonSerializer.ReadObject(ms) as Job;
                }
            }
            catch (Exception ex)
            {
                return new Job { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Writes the body in this order: the file part first, then one part per form value, then
        /// the closing boundary. The raw reply bytes are returned for the caller to parse.
        /// </summary>
        protected byte[] SubmitJob(string printerId, string fileName, string title, NameValueCollection nvc, string authCode)
        {
            // The boundary is a dash prefix followed by the current tick count in hex, so it
            // changes with each call.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each separator starts with CRLF, so the body opens with a blank line before the
            // first boundary, and every part's content ends just before the next separator.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("https://www.google.com/cloudprint/submit?printerid={0}&output=json", printerId));
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers.Add("Authorization", "GoogleLogin auth=" + authCode);
            httpWebRequest.Headers.Add("X-CloudPrint-Proxy", Source);
            httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
            Stream rs = httpWebRequest.GetRequestStream();
            try
            {
                rs.Write(boundarybytes, 0, boundarybytes.Length);

                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
                // The file part is named "content", and its Content-Type is the contentType form
                // value. For PDFs that value is "dataUrl" rather than a MIME type.
                string header = string.Format(headerTemplate, "content", HttpUtility.UrlEncode(fileName), nvc["contentType"]);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                rs.Write(headerbytes, 0, headerbytes.Length);

                // When the type is "dataUrl", the file is sent as a text data URL: the
                // application/pdf prefix followed by base64 bytes, encoded with Encoding.Default.
                // Every other type is sent as raw bytes.
                if (nvc["contentType"].Equals("dataUrl"))
                {
                    // data:application/pdf;base64,
                    byte[] dataUrlbytes = System.Text.Encoding.Default.GetBytes(string.Format("data:{0};base64,{1}", "application/pdf", Convert.ToBase64String(File.ReadAllBytes(fileName))));
                    rs.Write(dataUrlbytes, 0, dataUrlbytes.Length);
                }
                else
                {
                    byte[] buffer = File.ReadAllBytes(fileName);
                    rs.Write(buffer, 0, buffer.Length);
                }

                string formitemTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                // Each value becomes its own part. For example, title "Report" is written as a
                // separator, then Content-Disposition with name="title", a blank line, and Report.
                // The contentType and capabilities values are sent as fields here too.
                foreach (string key in nvc.Keys)
                {
                    rs.Write(boundarybytes, 0, boundarybytes.Length);
                    string formitem = string.Format(formitemTemplate, key, nvc[key]);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    rs.Write(formitembytes, 0, formitembytes.Length);
                }

                // The closing boundary carries the trailing "--" that ends the multipart body.
                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                rs.Write(trailer, 0, trailer.Length);
            }
            finally
            {
                // The request stream is closed in finally, so the body is complete before
                // GetResponse runs. If a write throws, the exception still propagates to the
                // caller.
                rs.Close();
            }

            using (WebResponse wr = httpWebRequest.GetResponse())
            {
                using (Stream stream2 = wr.GetResponseStream())
                {
                    // The reply is copied in 4096-byte chunks until Read returns 0, so replies of
                    // any length are collected.
                    using (var ms = new MemoryStream(65536))
                    {
                        byte[] buffer = new byte[4096];
                        int bytesRead;

                        while ((bytesRead = stream2.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, bytesRead);
                        }

                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// The extension match is exact and case-sensitive. "a.pdf" gives "dataUrl", "a.jpeg" gives
        /// "image/jpeg", and "a.PDF" or "a.txt" falls back to "application/octet-stream".
        /// </summary>
        protected string GetContentType(string fileName)
        {
            string contentType = "application/octet-stream";

            switch (new FileInfo(fileName).Extension)
            {
                case ".pdf": contentType = "dataUrl"; break;
                case ".jpg": 
                case ".jpeg": contentType = "image/jpeg"; break;
                case ".png": contentType = "image/png"; break;
            }

            return contentType;
        }
    }
}
