namespace Shared.Openssl
{
    /// <summary>
    /// The error a site's TLS tunnel reports with its status; the numbers are those of
    /// TunDriverError, and 0 means no error.
    /// </summary>
    public enum SslErrorCode
    {
    }
}
