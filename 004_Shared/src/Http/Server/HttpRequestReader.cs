using System;
using System.Collections.Generic;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Http.Server
{
    /// <summary>
    /// Reading of HTTP requests from a byte connection. Bytes that arrive after a request stay
    /// buffered for the next read, so a protocol that follows the request (a WebSocket) can go on
    /// reading through ReadBytes.
    /// </summary>
    public class HttpRequestReader
    {
        private const int MaxHeaderLength = 65536;
        private readonly ICommunication _communication;
        private readonly List<byte> _buffer = new List<byte>();

        public HttpRequestReader(ICommunication communication)
        {
            _communication = communication;
        }

        /// <summary>
        /// Maps a method name ("GET", "post", ...) to HttpMethod; an unknown name throws
        /// FormatException.
        /// </summary>
        public static HttpMethod MethodFromString(string method)
        {
            switch (method?.ToUpperInvariant())
            {
                case "GET":
                    return HttpMethod.Get;
                case "POST":
                    return HttpMethod.Post;
                case "DELETE":
                    return HttpMethod.Delete;
                default:
                    throw new FormatException($"Unsupported HTTP method '{method}'.");
            }
        }

        /// <summary>
        /// Reads the request line, the headers and a body of Content-Length bytes. A malformed
        /// request throws FormatException; a lost connection IOException.
        /// </summary>
        public HttpRequest ReadRequest()
        {
            int end;
            while ((end = IndexOfHeaderEnd()) < 0)
            {
                if (_buffer.Count > MaxHeaderLength)
                {
                    throw new FormatException("The request head is too long.");
                }

                _buffer.AddRange(_communication.Read());
            }

            var lines = Encoding.UTF8.GetString(ReadBytes(end + 4), 0, end).Split(new[] {"\r\n"}, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1."))
            {
                throw new FormatException($"Invalid request line '{lines[0]}'.");
            }

            var request = new HttpRequest {Method = MethodFromString(requestLine[0]), Uri = new HttpUri(requestLine[1])};
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException($"Invalid header line '{lines[i]}'.");
                }

                request.Headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }

            if (request.Headers.Contains("Transfer-Encoding"))
            {
                throw new FormatException("Chunked bodies are not supported.");
            }

            var length = int.Parse(request.Headers["Content-Length"] ?? "0");
            request.Body = Encoding.UTF8.GetString(ReadBytes(length));
            return request;
        }

        /// <summary>
        /// Blocks until count bytes have arrived.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            while (_buffer.Count < count)
            {
                _buffer.AddRange(_communication.Read());
            }

            var bytes = _buffer.GetRange(0, count).ToArray();
            _buffer.RemoveRange(0, count);
            return bytes;
        }

        private int IndexOfHeaderEnd()
        {
            for (var i = 0; i + 3 < _buffer.Count; i++)
            {
                if (_buffer[i] == '\r' && _buffer[i + 1] == '\n' && _buffer[i + 2] == '\r' && _buffer[i + 3] == '\n')
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
