namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Error numbers of the tunnel service, sent with on_error and as a site's error-code; 0 means
    /// no error. Numbers not listed arrive as unnamed values.
    /// </summary>
    public enum TunDriverError
    {
        BadCertificate = 1,
        CertificateExpired = 2,
        CertificateRevoked = 3,
        BadCaCertificate = 4,
        BadIpForRoutes = 5,
        IntegrityCheckFailed = 6
    }
}
