/*
 * Declares the controller calls a client session relies on: re-pointing the fetcher at a
 * controller URL and API version, refreshing the claims token and entitlement tokens, updating the
 * VPN certificate and moving to the next CA certificate, and cleaning up.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The controller calls that keep a session going (implemented by ControllerApi).
    /// </summary>
    public interface IControllerApi
    {
        bool IsInitialized { get; }

        void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion);

        PostAuthenticationResponse UpdateClaimsToken(DeviceInfo deviceInfo, IdentityProvider provider);

        AuthorizationData UpdateEntitlementTokens();

        bool UpdateVpnCertificate(ControllerUrl controllerUrl);

        bool MigrateNextCaCertificate(ControllerUrl controllerUrl);

        void CleanUp();
    }
}
