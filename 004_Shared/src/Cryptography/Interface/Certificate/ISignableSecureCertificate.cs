using Shared.Client.Tokens;

namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// The store behind a SecureCertificate: it signs with the certificate's private key and hands
    /// out the certificate itself.
    /// </summary>
    public interface ISignableSecureCertificate
    {
        /// <summary>
        /// Signs with SHA-512 and RSA. Null when the store has no such certificate; requiresPin
        /// tells whether the key asked for a PIN.
        /// </summary>
        byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin);

        /// <summary>
        /// The certificate as DER, or null when the store has no such certificate.
        /// </summary>
        byte[] FetchSecureCertificateDer(SecureCertificate certificate);
    }
}
