using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// Certificate store keyed by alias: CA certificates as DER, client certificates as PKCS#12,
    /// and the user's authentication certificates.
    /// </summary>
    public interface ICertificateManager
    {
        /// <summary>
        /// The DER bytes stored under the alias, or null.
        /// </summary>
        byte[] GetCertificate(string alias);

        /// <summary>
        /// The PKCS#12 stored under the alias, exported with the password, or null.
        /// </summary>
        byte[] GetP12(string alias, string encryptPassword);

        /// <summary>
        /// Certificates with a private key that may be used for client authentication.
        /// </summary>
        List<X509Certificate2> FindAuthenticationCertificates();

        void StoreCertificate(string alias, byte[] certificate);

        void StoreP12(string alias, byte[] p12, string decryptPassword);

        /// <summary>
        /// Adds an authentication certificate and returns the name it is found by.
        /// </summary>
        string StoreAuthenticationP12(byte[] p12, string decryptPassword);

        void RemoveCertificate(string alias);

        void Wipe();
    }
}
