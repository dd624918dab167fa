namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// A certificate update the next controller pass must make even if a certificate is held.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        VpnCert,
        NextCaCert
    }
}
