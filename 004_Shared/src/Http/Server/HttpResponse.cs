/*
 * Holds a status, reason, headers and body for the local server. ToBytes writes them as UTF-8,
 * with a Content-Length taken from the encoded body and a Connection: close header added.
 */
using System.Text;
using Shared.Http.Header;

namespace Shared.Http.Server
{
    /// <summary>
    /// A server's answer. It is sent with a Content-Length and closes the connection.
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// The reason is the name of the matching HttpStatusCode enum member, for example 404 gives
        /// "NotFound". A code with no member gives its number as text.
        /// </summary>
        public HttpResponse(int statusCode, string body)
            : this(new HttpHeaderDictionary(), new HttpResponseCode(statusCode), ((System.Net.HttpStatusCode)statusCode).ToString(), body)
        {
        }

        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string reason, string body)
        {
            Headers = headers;
            Code = code;
            Reason = reason;
            // A null body becomes empty, so ToBytes can always encode it.
            Body = body ?? "";
        }

        public HttpHeaderDictionary Headers { get; }
        public HttpResponseCode Code { get; }
        public string Reason { get; }
        public string Body { get; }

        public HttpMimeType ContentType
        {
            // Write-only. It replaces any Content-Type set before.
            set { Headers[Client.Types.Http.HttpHeader.ContentTypeHeader] = value.ToString(); }
        }

        /// <summary>
        /// Status line, headers and body as sent on the wire.
        /// </summary>
        public byte[] ToBytes()
        {
            var body = Encoding.UTF8.GetBytes(Body);
            var head = new StringBuilder($"HTTP/1.1 {Code.Code} {Reason}\r\n");
            foreach (var header in Headers.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }

            // The length counts bytes, not characters. For example, a body of "é" is sent with
            // Content-Length 2.
            head.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            var head8 = Encoding.UTF8.GetBytes(head.ToString());
            var bytes = new byte[head8.Length + body.Length];
            head8.CopyTo(bytes, 0);
            body.CopyTo(bytes, head8.Length);
            return bytes;
        }
    }
}
