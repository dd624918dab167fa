using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Makes the key pair and the PKCS#12 of the VPN client certificate.
    /// </summary>
    public interface ISslProvider
    {
        RsaKeyPair GenerateKeyPair();

        /// <summary>
        /// Base64 of the PKCS#12 holding the controller-signed certificate and the pair's private
        /// key.
        /// </summary>
        string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate);
    }
}
