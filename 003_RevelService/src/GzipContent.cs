using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace RevelService
{
    /// <summary>
    /// Sends the wrapped content gzip-compressed, with its headers and a Content-Encoding header.
    /// </summary>
    public class GzipContent : HttpContent
    {
        private readonly HttpContent _content;

        public GzipContent(HttpContent content, string encodingType)
        {
            _content = content;
            foreach (var header in content.Headers)
            {
                // Content-Length is left out because it gives the uncompressed size, which would
                // not match the compressed body.
                if (header.Key != "Content-Length")
                    Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            Headers.ContentEncoding.Add(encodingType);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // leaveOpen is true because the transport owns the stream. Disposing the GZipStream
            // writes the gzip trailer without closing the stream.
            using (var gzip = new GZipStream(stream, CompressionMode.Compress, true))
            {
                await _content.CopyToAsync(gzip);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // The compressed size is unknown until the body is written, so no length is given.
            length = -1;
            return false;
        }
    }
}
