/*
 * Contract for a protected store of client secrets: credentials, authentication certificates,
 * onboarding cookies and per-hostname CA certificates. It also keeps client certificates as base64
 * PKCS#12 keyed by distinguished name, and a SpaConfig string. Available reports whether the store
 * can be used. Each hostname can hold a next CA certificate beside the current one;
 * MigrateNextCaCertificate takes the hostname plus previous and next onboarding prefixes. Wipe
 * clears the store.
 */
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        bool Available();
        void StoreCredentials(Credentials credentials);
        Credentials FetchCredentials();
        void RemoveCredentials();
        List<SecureCertificate> FetchAuthenticationCertificates();

        void StoreOnBoardingCookie(string key, string value);
        string FetchOnBoardingCookie(string key);

        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchCaCertificate(string hostname);
        void RemoveCaCertificate(string hostname);
        bool VerifyCertificate(string base64EncodedCertificate);

        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchNextCaCertificate(string hostname);
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
        string FetchClientCertificate(string distinguishedName);
        void RemoveClientCertificate(string distinguishedName);

        string GetSpaConfig();
        void StoreSpaConfig(string spaConfig);
        void ClearSpaConfig();

        void Wipe();
    }
}
