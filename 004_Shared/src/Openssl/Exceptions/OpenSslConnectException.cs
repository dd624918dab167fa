using System;
using System.IO;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// No secure connection could be set up (no address, or a failed TLS handshake that is not a
    /// certificate rejection). An IOException, so it is handled like any failed connection.
    /// </summary>
    public class OpenSslConnectException : IOException
    {
        public OpenSslConnectException(string message) : base(message)
        {
        }

        public OpenSslConnectException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
