/*
 * Speaks HTTP/1.1 over one persistent TCP or TLS socket. The constructor connects, and each
 * Request runs under _lock: it checks that the socket is still usable, writes the head and body in
 * one packet, and parses the answer through a 16 KB buffer shared by the line, fixed-length,
 * chunked and read-to-end readers. A timer closes the socket when no answer arrives in time, and
 * the blocked read then fails as an IOException. Response framing decides whether the socket is
 * kept for the next request, and non-2xx statuses become typed exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Types.Http;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Openssl.Exceptions;

namespace Shared.Http
{
    /// <summary>
    /// An HTTP/1.1 connection to one address of a host (TLS when useTls), opened by the
    /// constructor and kept open between requests. With a trusted CA the server's chain must end
    /// in exactly that CA and name the host, else CertificateInvalidException; without one (before
    /// any CA is trusted) every server certificate is accepted. Non-2xx statuses are thrown as
    /// their HttpException kind; connection failures and timeouts as IOException.
    /// </summary>
    public class HttpConnection : IDisposable
    {
        private const int DefaultConnectionTimeoutSeconds = 30;
        private const int ResponseTimeoutSeconds = 60;
        /// <summary>
        /// Bounds each status, header, trailer and chunk-size line, counted in bytes before the LF.
        /// </summary>
        private const int MaxLineLength = 16 * 1024;
        /// <summary>
        /// Also applies to the trailer headers that end a chunked body.
        /// </summary>
        private const int MaxHeaderCount = 256;
        /// <summary>
        /// 64 MiB cap shared by all three body framings: Content-Length, chunked and read-to-end.
        /// </summary>
        private const int MaxBodyLength = 64 * 1024 * 1024;

        private readonly IPAddress _address;
        private readonly int _port;
        private readonly bool _useTls;
        private readonly ServerCertificateValidator _validator;
        private readonly int _connectionTimeoutSeconds;
        private readonly object _lock = new object();
        /// <summary>
        /// Unread bytes lie in _buffer between _bufferStart and _bufferEnd. Connect and Close reset
        /// both indices, so bytes from an old socket never reach the next response.
        /// </summary>
        private readonly byte[] _buffer = new byte[16 * 1024];
        private int _bufferStart;
        private int _bufferEnd;
        private TcpClient _client;
        private Stream _stream;
        /// <summary>
        /// Filled by the validation callback during a handshake, so Connect can tell a rejected
        /// certificate from other TLS failures.
        /// </summary>
        private string _certificateError;
        private bool _disposed;

        /// <summary>
        /// The host name: TLS server name, the name the certificate must carry, and Host header.
        /// </summary>
        public string Hostname { get; }

        /// <summary>
        /// Connects to address:port at once. connectionTimeout (seconds, default 30) bounds the
        /// TCP connect and the TLS handshake each.
        /// </summary>
        public HttpConnection(string hostname, IPAddress address, int port, bool useTls, X509Certificate2 trustedCa,
            int? connectionTimeout = null)
        {
            Hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
            _address = address ?? throw new ArgumentNullException(nameof(address));
            _port = port;
            _useTls = useTls;
            _validator = trustedCa != null ? new ServerCertificateValidator(trustedCa) : null;
            // Null, zero or negative values fall back to 30 s, because the lifted comparison is
            // false for null.
            _connectionTimeoutSeconds = connectionTimeout > 0 ? connectionTimeout.Value : DefaultConnectionTimeoutSeconds;
            // A failed connect makes the constructor throw, so no half-built instance is returned.
            Connect();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Set under the lock. A Request waiting on the lock then throws
                // ObjectDisposedException instead of reconnecting.
                _disposed = true;
                Close();
            }
        }

        /// <summary>
        /// Sends one request and reads its response; a connection the server has closed meanwhile
        /// is opened again first. The answer must arrive within 60 s plus extraTimeout seconds.
        /// Content-Type and Content-Length go with a body (Content-Length also with an empty
        /// non-GET body); Host and framing headers in headers are ignored.
        /// </summary>
        public HttpConnectionResponse Request(HttpMethod method, HttpUri uri, HttpMimeType contentType, byte[] data,
            HttpHeaderDictionary headers, int extraTimeout = 0)
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(HttpConnection));
                }

                if (!IsOpen())
                {
                    Log.Debug($"Connection to {Describe()} is closed. Reconnecting.");
                    // Close first, so the stale client and any buffered bytes are dropped before a
                    // new socket is opened.
                    Close();
                    Connect();
                }

                // For example, extraTimeout 30 gives 90 s. A negative extraTimeout counts as 0.
                var timeoutSeconds = ResponseTimeoutSeconds + Math.Max(0, extraTimeout);
                // Kept in a local because the timer callback runs on another thread, and by then
                // _client may already be null or replaced.
                var client = _client;
                var timedOut = false;
                int status;
                string reason;
                HttpHeaderDictionary responseHeaders;
                string body;
                bool close;

                // Closing the socket is the one way to end a blocked read on every platform.
                using (new Timer(_ =>
                {
                    // Set before the socket is closed, so the catch below sees it when the read
                    // fails.
                    timedOut = true;
                    client.Close();
                }, null, timeoutSeconds * 1000, Timeout.Infinite))
                {
                    try
                    {
                        // A null body is sent as an empty one.
                        WriteRequest(method, uri, contentType, data ?? new byte[0], headers);
                        ReadResponse(out status, out reason, out responseHeaders, out body, out close);
                    }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException ||
                                              e is AggregateException)
                    {
                        // Mono's SslStream can report a broken connection as AggregateException.
                        Close();
                        // A timeout is reported as such, because the exception raised by closing
                        // the socket only reflects the timeout.
                        if (timedOut)
                        {
                            throw new IOException($"No answer from {Describe()} within {timeoutSeconds} s.", e);
                        }

                        // Other IOExceptions pass through unchanged, including the parser's own
                        // errors for malformed responses.
                        if (e is IOException)
                        {
                            throw;
                        }

                        // GetBaseException reaches the innermost cause. For example, an
                        // AggregateException wrapping a SocketException yields the socket's
                        // message.
                        var cause = (e as AggregateException)?.GetBaseException() ?? e;
                        throw new IOException($"Connection to {Describe()} failed: {cause.Message}", e);
                    }
                }

                // The socket is dropped after the server signals close, so the next Request
                // reconnects.
                if (close)
                {
                    Close();
                }

                Log.Debug($"{MethodName(method)} {uri} -> {status} ({Describe()})");
                // Only 2xx returns a body. 3xx answers, including 303, are thrown like errors.
                if (status >= 200 && status <= 299)
                {
                    return new HttpConnectionResponse(body);
                }

                throw CreateException(status, reason, responseHeaders["Location"], body);
            }
        }

        /// <summary>
        /// Maps a non-2xx status to its exception. Message is the "message" of a JSON error body
        /// when there is one, otherwise the status line.
        /// </summary>
        private static HttpException CreateException(int status, string reason, string location, string body)
        {
            // For example, a 404 with body {"message":"x"} gives "x". A non-JSON 404 with an empty
            // reason gives "HTTP 404", because Trim drops the trailing space.
            var message = ControllerMessage(body) ?? $"HTTP {status} {reason}".Trim();
            switch (status)
            {
                case HttpStatusCode.SeeOther:
                    // A 303 without a Location header becomes a plain HttpException.
                    return location != null
                        ? new HttpSeeOtherException(location, message, body)
                        : new HttpException(status, message, body);
                case HttpStatusCode.Unauthorized:
                    return new HttpUnauthorizedException(message, body);
                case HttpStatusCode.LicenseLimit:
                    return new HttpLicenseException(message, body);
                case HttpStatusCode.NotFound:
                    return new HttpNotFoundException(message, body);
                case HttpStatusCode.NotAcceptable:
                    return new HttpNotAcceptableException(message, body);
                case HttpStatusCode.PreconditionFailed:
                    return new HttpPreconditionFailedException(message, body);
                case HttpStatusCode.InternalServerError:
                    return new HttpInternalServerError(message, body);
                case HttpStatusCode.BadGateway:
                    return new HttpBadGatewayException(message, body);
                default:
                    return new HttpException(status, message, body);
            }
        }

        private static string ControllerMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                // Only a top-level JSON object counts. Arrays, scalars or a non-string "message"
                // yield null, and so does a blank string.
                var message = (JToken.Parse(body) as JObject)?["message"];
                return message?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)message)
                    ? (string)message
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private void Connect()
        {
            _bufferStart = 0;
            _bufferEnd = 0;
            // The socket's address family matches the target address. NoDelay sends small request
            // packets at once instead of holding them back.
            var client = new TcpClient(_address.AddressFamily) { NoDelay = true };
            try
            {
                // Connects to the given address directly; Hostname is used only for TLS and the
                // Host header.
                Await(client.ConnectAsync(_address, _port), $"Connecting to {Describe()}");
                Stream stream = client.GetStream();
                if (_useTls)
                {
                    // Cleared so an error from an earlier handshake cannot mislabel this one.
                    _certificateError = null;
                    // With leaveInnerStreamOpen false, disposing the SslStream also disposes the
                    // network stream.
                    var ssl = new SslStream(stream, false, ValidateServerCertificate);
                    stream = ssl;
                    try
                    {
                        // Only TLS 1.2 is offered, with no client certificates and no revocation
                        // check.
                        Await(ssl.AuthenticateAsClientAsync(Hostname, null, SslProtocols.Tls12, false),
                            $"TLS handshake with {Describe()}");
                    }
                    catch (Exception e) when (_certificateError != null)
                    {
                        // This clause comes before the AuthenticationException clause, so a
                        // rejected certificate always wins and carries the callback's reason.
                        throw new CertificateInvalidException(_certificateError, e);
                    }
                    catch (AuthenticationException e)
                    {
                        // Other handshake failures, such as protocol mismatches, are reported as
                        // an OpenSslConnectException.
                        throw new OpenSslConnectException($"TLS handshake with {Describe()} failed: {e.Message}", e);
                    }
                }

                // The fields are assigned only after every step succeeds. A failed connect leaves
                // them null, so the next Request tries again.
                _client = client;
                _stream = stream;
                Log.Debug($"Connected to {Describe()}{(_useTls ? " over TLS" : string.Empty)}.");
            }
            catch
            {
                // Closes the half-open client on any failure, then rethrows the original
                // exception.
                client.Close();
                throw;
            }
        }

        /// <summary>
        /// Waits for a connect step; a timeout or a socket error becomes IOException.
        /// </summary>
        private void Await(Task task, string step)
        {
            try
            {
                // Wait returns false on timeout and throws AggregateException when the task
                // faults.
                if (!task.Wait(_connectionTimeoutSeconds * 1000))
                {
                    throw new IOException($"{step} timed out after {_connectionTimeoutSeconds} s.");
                }
            }
            catch (AggregateException e)
            {
                var inner = e.InnerException ?? e;
                if (inner is SocketException)
                {
                    throw new IOException($"{step} failed: {inner.Message}", inner);
                }

                // Errors other than socket errors, such as an AuthenticationException, are
                // rethrown with their original stack, so Connect's catch clauses match the real
                // type.
                ExceptionDispatchInfo.Capture(inner).Throw();
            }
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (certificate == null)
                {
                    _certificateError = $"'{Hostname}' sent no certificate.";
                    return false;
                }

                if (_validator == null)
                {
                    Log.Info($"No CA is trusted yet for '{Hostname}'; accepting its certificate '{certificate.Subject}'.");
                    return true;
                }

                // Check returns null to accept, or a reason text to reject. sslPolicyErrors is not
                // consulted here.
                var reason = _validator.Check(Hostname, new X509Certificate2(certificate), chain);
                if (reason == null)
                {
                    return true;
                }

                _certificateError = $"The certificate of '{Hostname}' is not accepted: {reason}";
            }
            catch (Exception e)
            {
                _certificateError = $"The certificate of '{Hostname}' could not be checked: {e.Message}";
            }

            Log.Warn(_certificateError);
            return false;
        }

        /// <summary>
        /// A kept connection is reused only if nothing is readable on it: between requests a
        /// readable socket means the server closed it (or sent stray data).
        /// </summary>
        private bool IsOpen()
        {
            // Leftover buffered bytes mean part of an answer is still unread, so the connection is
            // not reused.
            if (_client == null || _stream == null || _bufferStart != _bufferEnd)
            {
                return false;
            }

            try
            {
                // Poll with zero wait and SelectRead is true when data is waiting or the peer has
                // closed. An idle, healthy socket gives false.
                return _client.Connected && !_client.Client.Poll(0, SelectMode.SelectRead);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        private void Close()
        {
            try
            {
                // Disposing may try to write on a broken socket, which is why those errors are
                // swallowed.
                _stream?.Dispose();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Already broken; nothing to flush.
            }

            // Safe to call repeatedly: every field is nulled and both buffer indices are reset.
            _client?.Close();
            _stream = null;
            _client = null;
            _bufferStart = 0;
            _bufferEnd = 0;
        }

        private void WriteRequest(HttpMethod method, HttpUri uri, HttpMimeType contentType, byte[] data,
            HttpHeaderDictionary headers)
        {
            var head = new StringBuilder();
            // For example, a target of "/a b" is written as "GET /a%20b HTTP/1.1".
            head.Append(MethodName(method)).Append(' ').Append(EscapeTarget(uri.Uri)).Append(" HTTP/1.1\r\n");
            head.Append("Host: ").Append(HostHeader()).Append("\r\n");
            if (data.Length > 0 && contentType != null)
            {
                head.Append(HttpHeader.ContentTypeHeader).Append(": ").Append(contentType).Append("\r\n");
            }

            // For example, a POST with no data sends "Content-Length: 0", while a bodiless GET
            // sends no length at all.
            if (data.Length > 0 || method != HttpMethod.Get)
            {
                head.Append("Content-Length: ").Append(data.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            }

            if (headers != null)
            {
                foreach (var header in headers.Headers)
                {
                    // Caller headers that would clash with the framing written here are skipped.
                    if (IsOwnHeader(header.Key))
                    {
                        continue;
                    }

                    head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                }
            }

            head.Append("\r\n");

            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            // Head and body are joined so they go out in a single write.
            var packet = new byte[headBytes.Length + data.Length];
            Buffer.BlockCopy(headBytes, 0, packet, 0, headBytes.Length);
            Buffer.BlockCopy(data, 0, packet, headBytes.Length, data.Length);
            _stream.Write(packet, 0, packet.Length);
            _stream.Flush();
        }

        private static bool IsOwnHeader(string name)
        {
            // Matched case-insensitively, so "content-length" is also dropped.
            return new[] { "Host", "Content-Length", HttpHeader.ContentTypeHeader, "Transfer-Encoding", "Connection" }
                .Any(own => string.Equals(own, name, StringComparison.OrdinalIgnoreCase));
        }

        private static string MethodName(HttpMethod method)
        {
            // Upper-cased with the invariant culture, so the method name does not depend on the
            // current culture.
            return method.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Percent-escapes spaces, controls and non-ASCII characters (as UTF-8) of the target.
        /// </summary>
        private static string EscapeTarget(string target)
        {
            var escaped = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(target))
            {
                // Escapes byte by byte: "é" (UTF-8 C3 A9) becomes "%C3%A9", and a space becomes
                // "%20". A '%' already present stays as it is.
                if (b <= 0x20 || b >= 0x7f)
                {
                    escaped.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
                else
                {
                    escaped.Append((char)b);
                }
            }

            return escaped.ToString();
        }

        private string HostHeader()
        {
            IPAddress literal;
            // An IPv6 literal is bracketed, for example "::1" becomes "[::1]".
            var host = IPAddress.TryParse(Hostname, out literal) && literal.AddressFamily == AddressFamily.InterNetworkV6
                ? "[" + Hostname + "]"
                : Hostname;
            var defaultPort = _useTls ? 443 : 80;
            // For example, TLS on 443 gives just the host, while TLS on 8443 gives "host:8443".
            return _port == defaultPort ? host : host + ":" + _port.ToString(CultureInfo.InvariantCulture);
        }

        private string Describe()
        {
            // Brackets IPv6 addresses in messages, so the port stays readable.
            var address = _address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{_address}]" : _address.ToString();
            return $"'{Hostname}' ({address}:{_port})";
        }

        /// <summary>
        /// Reads one response, skipping interim 1xx ones. close tells whether the server ends the
        /// connection after it.
        /// </summary>
        private void ReadResponse(out int status, out string reason, out HttpHeaderDictionary headers, out string body,
            out bool close)
        {
            string version;
            do
            {
                // Interim answers such as 100 Continue are read and discarded until a final status
                // arrives.
                ParseStatusLine(ReadLine(), out version, out status, out reason);
                headers = ReadHeaders();
            }
            while (status >= 100 && status <= 199);

            var connection = headers["Connection"] ?? string.Empty;
            // HTTP/1.0 closes unless "keep-alive" is given, and later versions stay open unless
            // "close" is given. This is a substring test on the Connection value.
            close = version == "HTTP/1.0"
                ? connection.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) < 0
                : connection.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0;

            byte[] bytes;
            var transferEncoding = headers["Transfer-Encoding"];
            var contentLength = headers["Content-Length"];
            // 204 and 304 never carry a body, whatever their headers say.
            if (status == 204 || status == 304)
            {
                bytes = new byte[0];
            }
            else if (transferEncoding != null && transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Chunked framing takes precedence when Content-Length is also present.
                bytes = ReadChunkedBody();
            }
            else if (contentLength != null)
            {
                long length;
                // NumberStyles.None accepts digits only, so "-1" or "+5" are rejected. Values
                // above 64 MiB are refused, which also makes the int cast below safe.
                if (!long.TryParse(contentLength.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length) ||
                    length > MaxBodyLength)
                {
                    throw new IOException($"Invalid Content-Length '{contentLength}' from {Describe()}.");
                }

                bytes = ReadExactly((int)length);
            }
            else
            {
                // With no framing header, the body runs until the server closes, so the socket
                // cannot be reused afterwards.
                bytes = ReadToEnd();
                close = true;
            }

            // A leading byte order mark is removed from the decoded text.
            body = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        }

        private void ParseStatusLine(string line, out string version, out int status, out string reason)
        {
            // "HTTP/1.1 200 OK"; the reason phrase may be empty.
            var parts = line.Split(new[] { ' ' }, 3);
            // The status must be plain digits from 100 to 999; signs and spaces are rejected.
            if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal) ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out status) ||
                status < 100 || status > 999)
            {
                throw new IOException($"{Describe()} did not answer with HTTP: '{line}'.");
            }

            version = parts[0];
            reason = parts.Length > 2 ? parts[2] : string.Empty;
        }

        private HttpHeaderDictionary ReadHeaders()
        {
            var headers = new HttpHeaderDictionary();
            // Up to 256 header lines are accepted. The 257th non-empty line throws.
            for (var count = 0; ; count++)
            {
                var line = ReadLine();
                if (line.Length == 0)
                {
                    return headers;
                }

                var colon = line.IndexOf(':');
                // A line with no colon, or with a colon at the very start (empty name), is
                // rejected.
                if (colon <= 0 || count >= MaxHeaderCount)
                {
                    throw new IOException($"Invalid header from {Describe()}: '{line}'.");
                }

                // The line is split at the first colon only, so a value such as a URL keeps its
                // own colons.
                headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
        }

        private byte[] ReadChunkedBody()
        {
            using (var body = new MemoryStream())
            {
                while (true)
                {
                    var sizeLine = ReadLine();
                    var extension = sizeLine.IndexOf(';');
                    // A chunk extension after ';' is ignored; for example, "1a;x=y" means 26
                    // bytes.
                    var sizeText = (extension >= 0 ? sizeLine.Substring(0, extension) : sizeLine).Trim();
                    int size;
                    // AllowHexSpecifier reads two's complement, so "FFFFFFFF" parses as -1. The
                    // size < 0 check rejects that. The total, not just this chunk, is held to the
                    // body cap.
                    if (!int.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) ||
                        size < 0 || body.Length + size > MaxBodyLength)
                    {
                        throw new IOException($"Invalid chunk size '{sizeLine}' from {Describe()}.");
                    }

                    if (size == 0)
                    {
                        // Trailer headers, if any, end with an empty line.
                        ReadHeaders();
                        return body.ToArray();
                    }

                    var chunk = ReadExactly(size);
                    body.Write(chunk, 0, chunk.Length);
                    // Each chunk's data is followed by CRLF, which ReadLine returns as an empty
                    // line.
                    if (ReadLine().Length != 0)
                    {
                        throw new IOException($"Invalid chunk end from {Describe()}.");
                    }
                }
            }
        }

        /// <summary>
        /// One line up to LF, without CR LF, decoded as UTF-8.
        /// </summary>
        private string ReadLine()
        {
            using (var line = new MemoryStream())
            {
                while (true)
                {
                    if (!FillBuffer())
                    {
                        throw new IOException($"{Describe()} closed the connection.");
                    }

                    // Searches only the unread part of the buffer for LF.
                    var end = Array.IndexOf(_buffer, (byte)'\n', _bufferStart, _bufferEnd - _bufferStart);
                    var take = (end >= 0 ? end : _bufferEnd) - _bufferStart;
                    if (line.Length + take > MaxLineLength)
                    {
                        throw new IOException($"Line too long from {Describe()}.");
                    }

                    line.Write(_buffer, _bufferStart, take);
                    if (end >= 0)
                    {
                        _bufferStart = end + 1;
                        var text = Encoding.UTF8.GetString(line.ToArray());
                        // One trailing CR is removed, so lines ending in a bare LF are accepted
                        // too.
                        return text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text;
                    }

                    // No LF in the buffered bytes yet: all of them are taken, and the loop
                    // refills.
                    _bufferStart = _bufferEnd;
                }
            }
        }

        private byte[] ReadExactly(int length)
        {
            var result = new byte[length];
            var read = 0;
            while (read < length)
            {
                if (!FillBuffer())
                {
                    throw new IOException($"{Describe()} closed the connection after {read} of {length} bytes.");
                }

                // Takes no more than the body needs, so bytes past it stay buffered for the next
                // read.
                var take = Math.Min(length - read, _bufferEnd - _bufferStart);
                Buffer.BlockCopy(_buffer, _bufferStart, result, read, take);
                _bufferStart += take;
                read += take;
            }

            return result;
        }

        private byte[] ReadToEnd()
        {
            using (var body = new MemoryStream())
            {
                while (FillBuffer())
                {
                    // Checked before writing, so the 64 MiB cap is never exceeded in memory.
                    if (body.Length + (_bufferEnd - _bufferStart) > MaxBodyLength)
                    {
                        throw new IOException($"Response from {Describe()} is too long.");
                    }

                    body.Write(_buffer, _bufferStart, _bufferEnd - _bufferStart);
                    _bufferStart = _bufferEnd;
                }

                return body.ToArray();
            }
        }

        /// <summary>
        /// Makes sure unread bytes are buffered; false at the end of the stream.
        /// </summary>
        private bool FillBuffer()
        {
            if (_bufferStart < _bufferEnd)
            {
                return true;
            }

            // Only reached when the buffer is drained, so overwriting from index 0 loses nothing.
            // A read of 0 means the peer closed the stream.
            var read = _stream.Read(_buffer, 0, _buffer.Length);
            _bufferStart = 0;
            _bufferEnd = read;
            return read > 0;
        }
    }
}
