using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Holds the controller CA certificate and the VPN client certificate of the session.
    /// </summary>
    public interface ICertificateProvider
    {
        /// <summary>
        /// Raised whenever VpnCertificate is assigned.
        /// </summary>
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

        /// <summary>
        /// Raised whenever CaCertificate is assigned.
        /// </summary>
        event CaCertificateInfoUpdated OnCaCertificateUpdated;

        /// <summary>
        /// The controller CA certificate as base64 DER.
        /// </summary>
        string CaCertificate { get; set; }

        /// <summary>
        /// A pending forced update of the VPN certificate or of the CA.
        /// </summary>
        CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// The VPN client certificate with its key as base64 PKCS#12.
        /// </summary>
        string VpnCertificate { get; }

        /// <summary>
        /// Loads the CA from storage, or else fetches it. Returns the fetched CA, which the caller
        /// has to store, or null when it came from storage.
        /// </summary>
        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);

        /// <summary>
        /// Stores the controller's next CA, if it has one, for a later migration.
        /// </summary>
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token);

        /// <summary>
        /// Drops what belongs to one login (the VPN certificate) and keeps the CA.
        /// </summary>
        void CleanLoginTokens();

        /// <summary>
        /// Drops both certificates.
        /// </summary>
        void CleanUp();

        /// <summary>
        /// The SPA settings of the entitlement token's site.
        /// </summary>
        SpaConfig GetSpa(EntitlementToken entitlementToken);

        /// <summary>
        /// Loads the VPN certificate from storage, or has a new one signed. False when signing
        /// failed.
        /// </summary>
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName);

        /// <summary>
        /// Stores the VPN certificate under the signed-in user's name for the controller.
        /// </summary>
        void StoreClientCertificate(ControllerUrl controllerUrl);

        /// <summary>
        /// Removes the stored VPN certificate of the signed-in user for the controller.
        /// </summary>
        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
