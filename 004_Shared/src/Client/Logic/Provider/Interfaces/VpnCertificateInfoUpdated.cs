namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised after the VPN certificate has been replaced or cleared.
    /// </summary>
    public delegate void VpnCertificateInfoUpdated();
}
