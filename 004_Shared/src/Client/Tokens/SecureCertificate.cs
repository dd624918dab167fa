using System.Security.Cryptography;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// An authentication certificate held by the secure storage. Only its name and thumbprint live
    /// here; signing and the certificate itself are asked of the storage it came from.
    /// </summary>
    public class SecureCertificate
    {
        private readonly ISignableSecureCertificate _storage;

        public SecureCertificate(ISignableSecureCertificate storage)
        {
            _storage = storage;
        }

        /// <summary>
        /// The certificate's simple name, shown to the user and used to find it again.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The certificate's thumbprint, by which the storage finds it.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Signs with the certificate's private key (SHA-512, RSA). Throws CryptographicException
        /// when the storage no longer holds the certificate or cannot sign with it.
        /// </summary>
        public byte[] Sign(byte[] data)
        {
            var requiresPin = false;
            var signature = _storage?.SignSecureCertificateData(this, data, out requiresPin);
            if (signature == null)
            {
                throw new CryptographicException($"The authentication certificate '{Name}' could not sign.");
            }

            if (requiresPin)
            {
                Log.Debug($"The authentication certificate '{Name}' required a PIN for signing.");
            }

            return signature;
        }

        /// <summary>
        /// The certificate as DER. Throws CryptographicException when the storage no longer holds
        /// it.
        /// </summary>
        public byte[] FetchDer()
        {
            var der = _storage?.FetchSecureCertificateDer(this);
            if (der == null)
            {
                throw new CryptographicException($"The authentication certificate '{Name}' is not available.");
            }

            return der;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
