/*
 * Keeps the gateway CA certificate and the client VPN certificate in memory, and raises an event
 * on every assignment to either, including null. RetrieveCaCertificate prefers the copy in secure
 * storage. A CA fetched from the controller sets CertificationForceUpdate to VpnCert, so a later
 * RetrieveVpnCertificate ignores any stored client certificate and builds a new one from a fresh
 * key pair signed by the controller. Success resets the flag to NoUpdate, so the CA retrieval has
 * to run before the VPN retrieval for the flag to matter. Storing and removing client certificates
 * use a name built from the controller URL and the claims token's distinguished name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Handler for CA and VPN certificates.
    /// </summary>
    public class CertificateProvider : ICertificateProvider
    {
        /// <summary>
        /// Backing fields for the two certificate properties. Only the property setters write them,
        /// so every change raises its event.
        /// </summary>
        private string _caCertificate;
        private string _vpnCertificate;

        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;


        /// <summary>
        /// Fired when a certificate information updates.
        /// </summary>
        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

        /// <summary>
        /// Fired when a new Controller CA update updates.
        /// </summary>
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        /// <summary>
        /// The current Gateway CA certificate as base64 string.
        /// </summary>
        public string CaCertificate
        {
            get { return _caCertificate; }
            set
            {
                // Every assignment fires OnCaCertificateUpdated, even the same value or null.
                // SiteStatusProvider treats that as a pending change to deploy.
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        /// <inheritdoc />
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// The current Gateway VPN certificate with signing request as base64 string.
        /// </summary>
        public string VpnCertificate
        {
            get { return _vpnCertificate; }
            private set
            {
                // Every assignment fires OnVpnCertificateUpdated, which makes SiteStatusProvider
                // rebuild its site config. RetrieveVpnCertificate can therefore fire it twice in
                // one call.
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Constructor for CertificateProvider.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new OpenSslProvider())
        {

        }

        /// <summary>
        /// Constructor for CertificateProvider.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        /// <inheritdoc />
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage)
        {
            // The storage lookup is keyed only by the controller host, without the port.
            var storedCaCert = storage.FetchCaCertificate(controllerUrl.Url.Host);

            if (!string.IsNullOrEmpty(storedCaCert))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = storedCaCert;
                // Null tells the caller that the stored CA was used. A non-null result only comes
                // from a fresh controller fetch. The setter above has still fired the update
                // event.
                return null;
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            // A stored client certificate may not match a newly fetched CA, so the next
            // RetrieveVpnCertificate is forced to regenerate it.
            CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return CaCertificate;
        }

        /// <inheritdoc />
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                // Only HttpNotFoundException counts as "no next CA". Any other exception from the
                // fetcher or storage reaches the caller.
                var currentNextCaCertificate = fetcher.GetNextCaCertificate(token);
                Log.Info("Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, currentNextCaCertificate);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        /// <inheritdoc />
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public void CleanLoginTokens()
        {
            // Only the client certificate is dropped; the CA certificate stays in memory.
            VpnCertificate = null;
        }

        /// <inheritdoc />
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public void CleanUp()
        {
            CaCertificate = null;
            VpnCertificate = null;
        }

        /// <inheritdoc />
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaConfig = new SpaConfig();

            // Without an SPA key, the returned SpaConfig keeps its default name and key.
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaConfig;
        }

        /// <inheritdoc />
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName)
        {
            var distinguishedName = token.Info.DistinguishedName;
            // This is assigned before the decision below, so subscribers see the stored value (or
            // null) even when a new certificate replaces it moments later.
            VpnCertificate = storage.FetchClientCertificate(storageName);
            // A new certificate is made when storage has none or when the force flag is VpnCert. A
            // NextCaCert flag does not force regeneration here.
            if (VpnCertificate != null && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            }
            else
            {
                Log.Info($"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a key-pair for a new one.");
                // Only the public key is sent to the controller. The private key stays local until
                // it is bundled with the signed result below.
                var rsaKeyPair = _sslProvider.GenerateKeyPair();
                Log.Info("A new key-pair for VPN certificate is generated. Requesting for controller to create a certificate out of it.");
                if (!SignVpnCertificate(rsaKeyPair.PublicKey, out var signedClientCertificate, fetcher, token))
                {
                    Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
                    return false;
                }

                Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
                Log.Debug(signedClientCertificate);
                // The flag is cleared only after signing succeeds. On failure it stays as it was,
                // so a forced renewal is retried on the next call.
                CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

                Log.Info($"VPN certificate retrieved for {distinguishedName}.");
                // The signed certificate and the private key are combined by the shim into the
                // stored certificate format.
                VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, signedClientCertificate);
            }
            // The shim gives null when the signed certificate does not fit the key (or cannot be
            // read); that is a failed step, not a certificate.
            return VpnCertificate != null;
        }

        /// <summary>
        /// Turns a null reply from the fetcher into false, passing the signed certificate out
        /// through the out parameter.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher, ClaimsToken token)
        {
            vpnCertificate = fetcher.SignVpnCertificate(token, rsaPublicKey);
            return vpnCertificate != null;
        }

        /// <inheritdoc />
        public void StoreClientCertificate(ControllerUrl controllerUrl)
        {
            // The null-conditional covers a missing claims token; a present token is expected to
            // carry Info.
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // An existing entry is never overwritten. Nothing is stored without a distinguished
            // name.
            if (string.IsNullOrEmpty(distinguishedName) || ControllerCertificate.ClientCertificateExists(controllerUrl, _secureStorage, distinguishedName))
            {
                return;
            }

            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        }

        /// <inheritdoc />
        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // With no claims token there is no distinguished name to build the storage name from,
            // so nothing is removed.
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }

    }
}
