/*
 * Tests how CertificateProvider makes a VPN certificate against a real OpenSSL test CA, and checks
 * the certificate-info lookups that the login handlers use. A recording fetcher keeps the public
 * key it is sent and answers through a swappable function. This lets one test have the CA sign
 * that key, and later return a certificate for a different key. The info test compares the SHA-256
 * fingerprint and subject with values computed here from the CA's DER file, using both Base64 DER
 * and PEM input.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace EvsaTix.Tests
{
    // OpenSslProvider and the certificate-info call of the native shim, as CertificateProvider and the
    // login handlers use them.
    public class OpenSslProviderTests
    {
        /// <summary>
        /// Fetcher that counts its calls, keeps the last public key it was given and returns
        /// whatever Answer computes from that key. Answer must be set before the first call or the
        /// call throws.
        /// </summary>
        private sealed class Signer : IVpnCertificateFetcher
        {
            public string PublicKey;
            public Func<string, string> Answer;
            public int Calls;

            public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
            {
                Calls++;
                PublicKey = rsaPublicKey;
                return Answer(rsaPublicKey);
            }
        }

        // The Controller's part: the CA signs whatever public key it is sent.
        private static string SignWithTestCa(string publicKeyPem)
        {
            // A fresh file name for each call keeps repeated signings from overwriting each
            // other's key file in the CA directory.
            var path = Path.Combine(TestCa.Directory, Guid.NewGuid().ToString("N") + ".pub");
            File.WriteAllText(path, publicKeyPem);
            // -force_pubkey puts the sent public key into the new certificate signed with the CA
            // key, so the returned PEM matches the caller's private key. The subject is CN=user1
            // and the certificate is valid for one day.
            return TestCa.OpenSsl("x509", "-new", "-subj", "/CN=user1", "-force_pubkey", path, "-CA", TestCa.PemPath, "-CAkey", TestCa.KeyPath, "-days", "1");
        }

        [Fact]
        public void MakesTheVpnCertificateFromANewKeyPairAndTheControllersSignature()
        {
            var storage = new MemoryStorage();
            var certificates = new CertificateProvider(storage, new TokenProvider());
            var signer = new Signer { Answer = SignWithTestCa };
            var token = new ClaimsToken(Jwt.Claims("c1", 3600));
            storage.StoreClientCertificate("CN=user1@controller", "stored-p12");

            // A certificate is already stored under the subject and no update is forced, so the
            // provider reuses "stored-p12" and never asks the fetcher, hence zero calls.
            Assert.True(certificates.RetrieveVpnCertificate(signer, token, storage, "CN=user1@controller"));
            Assert.Equal("stored-p12", certificates.VpnCertificate);
            Assert.Equal(0, signer.Calls);

            // Forcing a VPN-certificate update makes the provider create a new key pair and call
            // the fetcher. On success it resets the flag to NoUpdate.
            certificates.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            Assert.True(certificates.RetrieveVpnCertificate(signer, token, storage, "CN=user1@controller"));
            Assert.Equal(CertificationForceUpdate.NoUpdate, certificates.CertificationForceUpdate);
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", signer.PublicKey);
            // The result is a Base64 PKCS#12 opened with the password given here. It must hold the
            // private key, the subject the CA wrote and a 4096-bit RSA key.
            var p12 = new X509Certificate2(Convert.FromBase64String(certificates.VpnCertificate), "EvsaTix Secure Access");
            Assert.True(p12.HasPrivateKey);
            Assert.Equal("CN=user1", p12.Subject);
            Assert.Equal(4096, p12.PublicKey.Key.KeySize);
            // The SubjectPublicKeyInfo sent to the Controller ends with the certificate's RSA key.
            var sent = Convert.FromBase64String(string.Concat(signer.PublicKey.Split('\n').Where(line => !line.StartsWith("-----"))));
            // GetPublicKey returns the bare RSA public key structure, which forms the tail of a
            // SubjectPublicKeyInfo. Matching the last bytes shows that the Controller was sent
            // exactly the generated key.
            Assert.Equal(p12.GetPublicKey(), sent.Skip(sent.Length - p12.GetPublicKey().Length).ToArray());

            // A certificate for another key makes no PKCS#12 with the new private key.
            signer.Answer = _ => File.ReadAllText(TestCa.PemPath);
            // The CA's own certificate pairs the new private key with a foreign public key, so
            // packaging fails, the call returns false and VpnCertificate becomes null.
            certificates.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            Assert.False(certificates.RetrieveVpnCertificate(signer, token, storage, "CN=user1@controller"));
            Assert.Null(certificates.VpnCertificate);
        }

        [Fact]
        public void ReadsTheSubjectAndFingerprintOfACertificateInEitherEncoding()
        {
            // Expected fingerprint: SHA-256 over the DER bytes, written as lowercase hex with no
            // separators; for example, byte 0x0A becomes "0a".
            var fingerprint = string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(TestCa.DerPath)).Select(b => b.ToString("x2")));

            Assert.Equal(fingerprint, TrustCertificateLoginHandler.RetrieveCertificateInfo(TestCa.Base64Der, CertificateInfoType.FingerprintSha256));
            Assert.Equal(fingerprint, TrustCertificateLoginHandler.RetrieveCertificateInfo(File.ReadAllText(TestCa.PemPath), CertificateInfoType.FingerprintSha256));
            Assert.Equal("CN=Test CA", TrustCertificateLoginHandler.RetrieveCertificateInfo(TestCa.Base64Der, CertificateInfoType.Subject));
            // The onboarding prefix is "onboardingcookie-" followed by that same fingerprint.
            Assert.Equal("onboardingcookie-" + fingerprint, ControllerOnBoarding.GetOnBoardingPrefix(TestCa.Base64Der));
            // Input that is neither Base64 DER nor PEM yields null rather than an exception.
            Assert.Null(TrustCertificateLoginHandler.RetrieveCertificateInfo("not a certificate", CertificateInfoType.FingerprintSha256));
        }
    }
}
