using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JetBrains.Annotations;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Shared.Cryptography
{
    /// <summary>
    /// Keeps certificates in the current user's store named at construction, keyed by friendly name
    /// used as the alias.
    /// </summary>
    public class CertificateManager : ICertificateManager
    {
        private readonly string _certificateStoreName;
        private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

        public CertificateManager(string certificateStoreName)
        {
            _certificateStoreName = certificateStoreName;
        }

        /// <summary>
        /// Returns the DER bytes of the alias's unexpired certificate, or null when none matches.
        /// </summary>
        public byte[] GetCertificate(string alias)
        {
            var certificate = FetchCertificate(alias);
            return certificate?.RawData;
        }

        /// <summary>
        /// A certificate that cannot be exported is removed from the store, so a later call for the
        /// same alias returns null without retrying the export.
        /// </summary>
        public byte[] GetP12(string alias, string encryptPassword)
        {
            var certificate = FetchCertificate(alias);
            var path = AliasFile(_certificateStoreName, alias);

            try
            {
                // The PKCS#12 as stored when the password matches: Mono exports some private keys in
                // a form it cannot read back.
                return certificate != null && File.ReadAllText(path + ".password") == encryptPassword ? File.ReadAllBytes(path) : certificate?.Export(X509ContentType.Pfx, encryptPassword);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Failed to export '{alias}' p12 certificate from the store. Deleting it. Reason: {e.Message}");
                DeleteCert(alias);
                return null;
            }

        }

        /// <summary>
        /// Searches the current user's personal store, not the configured one, for certificates
        /// with a private key, a UPN name and the client authentication usage.
        /// </summary>
        public List<X509Certificate2> FindAuthenticationCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            var aliasFolder = AliasFolder(StoreName.My.ToString());
            var aliasFiles = Directory.Exists(aliasFolder) ? Directory.GetFiles(aliasFolder, "*.certificate") : new string[0];
            var certificateCollection = store.Certificates.Cast<X509Certificate2>().Concat(aliasFiles.Select(ReadAliasFile)).Where(cert =>
                    HasPrivateKey(cert) &&
                    HasSubjectAlternativeName(cert) &&
                    HasClientAuthenticationPurpose(cert)
            ).GroupBy(cert => cert.Thumbprint).Select(group => group.First()).ToList();

            store.Close();

            return certificateCollection;
        }

        private static bool HasPrivateKey(X509Certificate2 certificate)
        {
            return certificate.HasPrivateKey;
        }

        private static bool HasSubjectAlternativeName(X509Certificate2 certificate)
        {
            var subjectAlternativeName = certificate.GetNameInfo(X509NameType.UpnName, false);
            return !string.IsNullOrEmpty(subjectAlternativeName);
        }

        /// <summary>
        /// Any exception while reading an extension skips only that extension; the certificate
        /// fails unless another extension lists the client authentication usage.
        /// </summary>
        private static bool HasClientAuthenticationPurpose(X509Certificate2 certificate)
        {
            var extensions = certificate.Extensions.GetEnumerator();
            while (extensions.MoveNext())
            {
                var extension = extensions.Current;
                try
                {
                    var keyUsage = extension as X509EnhancedKeyUsageExtension;
                    if ((keyUsage?.EnhancedKeyUsages ?? new OidCollection()).Cast<Oid>().Any(ek => ek.Value == ClientAuthenticationOid))
                        return true;
                }
                catch (Exception)
                {
                    //very rare so ignore this certificate
                }
            }

            return false;
        }

        public void StoreCertificate(string alias, byte[] certificate)
        {
            StoreCertificate(alias, new X509Certificate2(certificate));
        }

        public void StoreP12(string alias, byte[] p12, string decryptPassword)
        {
            // The key is persisted and exportable so that GetP12 can export it again later.
            StoreCertificate(_certificateStoreName, alias, new X509Certificate2(p12, decryptPassword, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable), p12, decryptPassword);
        }

        /// <summary>
        /// Stores into the personal store under the certificate's thumbprint (Mono reads no
        /// friendly name), not exportable, and returns its simple name.
        /// </summary>
        public string StoreAuthenticationP12(byte[] p12, string decryptPassword)
        {
            var certificate = new X509Certificate2(p12, decryptPassword, X509KeyStorageFlags.PersistKeySet);
            StoreCertificate(StoreName.My.ToString(), certificate.Thumbprint, certificate, p12, decryptPassword);
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        public void RemoveCertificate(string alias)
        {
            DeleteCert(alias);
        }

        public void Wipe()
        {
            //Not in use
        }

        public void StoreCertificate(string alias, X509Certificate2 certificate)
        {
            StoreCertificate(_certificateStoreName, alias, certificate);
        }

        private static void StoreCertificate(string storeName, string alias, X509Certificate2 certificate, byte[] data = null, string password = "")
        {
            var store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);

                // Only an unexpired certificate with the same alias is replaced; expired ones
                // under that alias stay in the store.
                var existingCert = FindCert(storeName, alias, DateTime.UtcNow);

                if (existingCert != null)
                {
                    // Equal hash codes are taken as the same certificate, so it is not stored
                    // again.
                    if (existingCert.GetHashCode() == certificate.GetHashCode())
                        return;
                    store.Remove(existingCert);
                }
                store.Add(certificate);
                // The bytes as given and their password, under the alias, are what FindCert reads.
                Directory.CreateDirectory(AliasFolder(storeName));
                File.WriteAllText(AliasFile(storeName, alias) + ".password", password);
                File.WriteAllBytes(AliasFile(storeName, alias), data ?? certificate.RawData);
            }
            catch (CryptographicException e)
            {
                // Store failures are only logged, so callers cannot tell that nothing was stored.
                Log.Error($"Failed to store '{alias}' p12 certificate in the store. Reason: {e.Message}");
            }
            finally
            {
                store.Close();
            }
        }

        private X509Certificate2 FetchCertificate(string alias)
        {
            return FindCert(_certificateStoreName, alias, DateTime.UtcNow);
        }

        /// <summary>
        /// Mono's X509Store keeps neither friendly names nor private keys, so each certificate is
        /// also kept beside it, as given (DER or PKCS#12) with its password, in files named by its
        /// alias.
        /// </summary>
        private static string AliasFolder(string storeName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaTix", "Certificates", storeName);
        }

        private static string AliasFile(string storeName, string alias)
        {
            return Path.Combine(AliasFolder(storeName), Uri.EscapeDataString(alias) + ".certificate");
        }

        private static X509Certificate2 ReadAliasFile(string path)
        {
            return new X509Certificate2(path, File.ReadAllText(path + ".password"), X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Returns the alias's certificate, with its private key if it has one, when its NotAfter
        /// is later than validTime, or null.
        /// </summary>
        private static X509Certificate2 FindCert(string storeName, string alias, DateTime validTime)
        {
            var path = alias == null ? null : AliasFile(storeName, alias);
            var certificate = File.Exists(path) ? ReadAliasFile(path) : null;
            return certificate?.NotAfter > validTime ? certificate : null;
        }

        private void DeleteCert(string alias)
        {
            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);

            var certificate = FindCert(_certificateStoreName, alias, DateTime.UtcNow);

            if (certificate != null)
            {
                try
                {
                    File.Delete(AliasFile(_certificateStoreName, alias));
                    File.Delete(AliasFile(_certificateStoreName, alias) + ".password");
                    store.Remove(certificate);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to delete certificate '{alias}' from the store. Reason: {e.Message}");
                }
            }

            store.Close();
        }

        public static byte[] ExtractDer(X509Certificate2 certificate)
        {
            return certificate.Export(X509ContentType.Cert);
        }

        /// <summary>
        /// Resolved once; every signing path below passes this OID so the digest is always SHA-512.
        /// </summary>
        private static readonly string SHA512OID = CryptoConfig.MapNameToOID("SHA512");

        /// <summary>
        /// Signing goes straight through the certificate's own provider only when its name is in
        /// this set.
        /// </summary>
        private static readonly HashSet<string> CryptographicProvidersWithSHA512Support = new HashSet<string>
        {
            //Window's default CSPs. As of mid-2016, most smart cards do not support SHA-512
            "Microsoft Enhanced RSA and AES Cryptographic Provider",
            "Microsoft Base Smart Card Crypto Provider"
        };

        /// <summary>
        /// Signs the given data using SHA512 and RSA
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="data"></param>
        /// <param name="requiresPin"></param>
        /// <returns>Signed data if successful, null otherwise</returns>
        [CanBeNull]
        public static byte[] SignDataSHA512RSA([NotNull] X509Certificate2 certificate, [NotNull] byte[] data,
            out bool requiresPin)
        {
            // All supported certificates should use RSA. It only works for RSA anyway.
            //
            // Keep in mind creating RSACryptoServiceProvider on uninitialized cards will cause the
            // card to generate a new private key. Hence inaccessible is only set to true when the
            // values have been read successfully and if the card should require a pin. The comparison
            // to the default values protects against cards which require a pin for the public key.
            using (var provider = certificate.PrivateKey as RSACryptoServiceProvider)
            {
                if (provider == null)
                {
                    requiresPin = false;
                    return null;
                }

                // Set before signing so the caller learns about a PIN even if signing later fails.
                requiresPin = !provider.CspKeyContainerInfo.Accessible || provider.CspKeyContainerInfo.Protected;

                if (CryptographicProvidersWithSHA512Support.Contains(provider.CspKeyContainerInfo.ProviderName))
                {
                    return provider.SignData(data, SHA512OID);
                }

                // With no container name, the key is exported with its private parts into a fresh
                // in-memory provider; this only works when the key is exportable.
                if (string.IsNullOrEmpty(provider.CspKeyContainerInfo.KeyContainerName))
                {
                    // Software CSPs do not implement the KeyContainerName.
                    using (var providerWithCorrectKeyContainer = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            var rsaParameters = ((RSACryptoServiceProvider)certificate.PrivateKey).ExportParameters(true);
                            providerWithCorrectKeyContainer.ImportParameters(rsaParameters);

                            return providerWithCorrectKeyContainer.SignData(data, SHA512OID);
                        }
                        catch (CryptographicException e)
                        {
                            Log.Error($"Failed sign data with given certificate. Reason: {e.Message}");

                            // An export or signing failure reports no PIN and returns null.
                            requiresPin = false;
                            return null;
                        }
                    }
                }

                // Reopens the key's container by name in a provider that supports SHA-512;
                // Exchange maps to key number 1 and Signature to 2.
                var keyParameters = new CspParameters
                {
                    KeyContainerName = provider.CspKeyContainerInfo.KeyContainerName,
                    KeyNumber = provider.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange ? 1 : 2
                };

                // PersistKeyInCsp keeps the container from being deleted when this provider is
                // disposed.
                using (var providerWithCorrectKeyContainer = new RSACryptoServiceProvider(keyParameters)
                {
                    PersistKeyInCsp = true
                })
                {
                    return providerWithCorrectKeyContainer.SignData(data, SHA512OID);
                }
            }
        }

        /// <summary>
        /// Reads a X509Certificate from the given path
        /// </summary>
        /// <param name="path">The path to read from</param>
        /// <param name="password">The certificate password</param>
        /// <returns>X509Certificate2 if read successfull, null otherwise</returns>
        [CanBeNull]
        public static X509Certificate2 ReadCert(string path, string password)
        {
            X509Certificate2 certificate;

            try
            {
                // Loaded exportable so the key can later be exported, for example by the signing
                // path.
                certificate = new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
            }
            catch (Exception e)
            {
                if (e is CryptographicException)
                {
                    Log.Error($"Invalid certificate file '{path}' and message '{e.Message}'");
                }
                else if (e is System.IO.FileNotFoundException)
                {
                    Log.Error($"Couldn't find certificate file '{path}'");
                }
                else
                {
                    Log.Error($"Couldn't parse certificate file '{path}' unknown error '{e.Message}'");
                }

                return null;
            }

            return certificate;
        }
    }
}
