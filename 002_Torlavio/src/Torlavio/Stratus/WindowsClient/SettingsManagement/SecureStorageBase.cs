/*
 * Implements the certificate and key-value parts of secure storage on top of an
 * ICertificateManager and a Keychain, and leaves credential storage to subclasses. Certificates
 * cross this API as Base64 strings and are decoded to bytes before they reach the certificate
 * manager, which keys CA certificates by hostname and client certificates by distinguished name. A
 * staged next CA certificate sits under a prefixed key until MigrateNextCaCertificate promotes it.
 * Authentication certificates are exposed as SecureCertificate objects whose Id is the thumbprint,
 * and signing or DER export finds the certificate again by that Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.SettingsManagement;

namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    public abstract class SecureStorageBase : ISecureStorage, ISignableSecureCertificate
    {
        private readonly ICertificateManager _certificateManager;
        /// <summary>
        /// Protected so that subclasses can keep credentials in the same Keychain that holds the
        /// onboarding cookies.
        /// </summary>
        protected readonly Keychain Keychain;
        /// <summary>
        /// The same fixed password is used by StoreP12 and GetP12, so a client certificate can be
        /// read back only through this class.
        /// </summary>
        private const string P12Password = "EvsaTix Secure Access";
        /// <summary>
        /// Prepended to the hostname to form the staging key, so hostname "hostA" stages under
        /// "Next-hostA" without touching the live "hostA" entry.
        /// </summary>
        private const string NextCaCertificatePrefix = "Next-";

        /// <summary>
        /// Subclasses choose where credentials live; the rest of this class does not touch
        /// credentials.
        /// </summary>
        public abstract void StoreCredentials(Credentials credentials);
        public abstract Credentials FetchCredentials();
        public abstract void RemoveCredentials();

        protected SecureStorageBase(ICertificateManager certificateManager, Keychain keychain)
        {
            _certificateManager = certificateManager;
            Keychain = keychain;
        }

        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            // Each entry gets the simple name as Name and the thumbprint as Id; the Id is what
            // SignSecureCertificateData and FetchSecureCertificateDer match against later.
            return _certificateManager.FindAuthenticationCertificates()
                .Select(cert => new SecureCertificate(this)
                                    {
                                        Name = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                                        Id = cert.Thumbprint
                                    }).ToList();
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            // Keys are lowercased on both store and fetch, so "Token" and "token" name the same
            // entry.
            Keychain.StoreCustomValue(key.ToLower(), value);
        }

        public string FetchOnBoardingCookie(string key)
        {
            return Keychain.GetCustomValue(key.ToLower());
        }

        public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
        {
            // The list is re-fetched on every call and matched by exact string equality of
            // thumbprint and Id.
            var signingCert = _certificateManager.FindAuthenticationCertificates()
                                   .Find(
                                       cert => cert.Thumbprint == certificate.Id);
            // Set before the lookup because an out parameter must be assigned on the not-found
            // path, which returns null.
            requiresPin = false;
            if (signingCert != null)
            {
                return CertificateManager.SignDataSHA512RSA(signingCert, dataToSign, out requiresPin);
            }
            return null;
        }

        public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
        {
            var signingCert = _certificateManager.FindAuthenticationCertificates()
                       .Find(
                           cert => cert.Thumbprint == certificate.Id);
            // Returns null rather than throwing when no certificate has the given Id.
            return signingCert != null ? CertificateManager.ExtractDer(signingCert) : null;
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            // Convert.FromBase64String throws a FormatException on text that is not valid Base64,
            // so nothing is stored in that case.
            byte[] certificateData = Convert.FromBase64String(base64EncodedCaCertificate);
            _certificateManager.StoreCertificate(hostname, certificateData);
        }

        public string FetchCaCertificate(string hostname)
        {
            var certBytes = _certificateManager.GetCertificate(hostname);
            return certBytes != null ? Convert.ToBase64String(certBytes) : null;
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            byte[] certificateData = Convert.FromBase64String(base64EncodedCaCertificate);
            _certificateManager.StoreCertificate(NextCaCertificatePrefix + hostname, certificateData);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            var certBytes = _certificateManager.GetCertificate(NextCaCertificatePrefix + hostname);
            return certBytes != null ? Convert.ToBase64String(certBytes) : null;
        }

        /// <summary>
        /// Order matters: the live entry is removed first, the staged certificate is copied under
        /// the hostname, and only then is the staging entry dropped. A next certificate must
        /// already be stored for the hostname, because its Base64 text is decoded again on the way
        /// back in.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            RemoveCaCertificate(hostname);

            var nextCaCertificate = FetchNextCaCertificate(hostname);
            StoreCaCertificate(hostname, nextCaCertificate);

            _certificateManager.RemoveCertificate(NextCaCertificatePrefix + hostname);

            // Keychain keys that start with the previous onboarding prefix are renamed to the next
            // prefix, so cookies follow the new CA.
            Keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix);
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            byte[] certificateData = Convert.FromBase64String(base64EncodedPkcs12);
            _certificateManager.StoreP12(distinguishedName, certificateData, P12Password);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            var certBytes = _certificateManager.GetP12(distinguishedName, P12Password);
            return certBytes != null ? Convert.ToBase64String(certBytes) : null;
        }

        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(base64EncodedCertificate));
            // X509Certificate2.Verify runs a chain build with the default policy and returns false
            // instead of throwing when validation fails.
            return certificate.Verify();
        }

        public void RemoveCaCertificate(string hostname)
        {
            _certificateManager.RemoveCertificate(hostname);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            // Uses the same RemoveCertificate as CA certificates, keyed by distinguished name
            // instead of hostname.
            _certificateManager.RemoveCertificate(distinguishedName);
        }

        /// <summary>
        /// The SPA config methods are no-ops here: get returns null and store or clear do nothing
        /// unless a subclass overrides them.
        /// </summary>
        public virtual string GetSpaConfig()
        {
            return null;
        }

        public virtual void StoreSpaConfig(string spaConfig)
        {
        }

        public virtual void ClearSpaConfig()
        {
        }

        public void Wipe()
        {
            // Both stores are cleared, certificates first and then the Keychain.
            _certificateManager.Wipe();
            Keychain.Wipe();
        }

        public string StoreAuthenticationCertificate(byte[] p12Bytes, string decryptPassword)
        {
            // Returns whatever string the certificate manager reports for the imported PKCS#12
            // data.
            return _certificateManager.StoreAuthenticationP12(p12Bytes, decryptPassword);
        }

        public bool Available()
        {
            return true;
        }
    }
}
