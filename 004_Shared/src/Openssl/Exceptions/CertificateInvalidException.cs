using System;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// The server certificate does not lead to the trusted CA (or cannot be checked against it).
    /// Not an IOException, so callers and the fetcher do not treat it as a lost connection.
    /// </summary>
    public class CertificateInvalidException : Exception
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }

        public CertificateInvalidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
