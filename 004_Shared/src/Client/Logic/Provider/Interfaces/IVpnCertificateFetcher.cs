using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Has the controller sign a VPN client certificate for a public key.
    /// </summary>
    public interface IVpnCertificateFetcher
    {
        /// <summary>
        /// Returns the signed certificate, or null when the controller signed nothing.
        /// </summary>
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
