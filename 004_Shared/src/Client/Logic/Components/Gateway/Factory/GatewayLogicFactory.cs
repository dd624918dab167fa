/*
 * Builds the per-gateway logic object for one named gateway of one named site from the token
 * provider's current authorization data. It finds the site's entitlement token and the matching
 * gateway entry, then builds a ControlChannelFactory from that site's API version, the gateway's
 * control-channel URL, the connection timeout and the shared providers held here. That factory and
 * a fresh backoff timeout are handed to the new GatewayLogic.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ICertificateProvider _certificateProvider;
        public GatewayLogicFactory(
            ITextMessageCommunicationFactory tunCommunicationFactory,
            TimeoutSettings timeoutSettings,
            ITokenProvider tokenProvider,
            IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
            ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider,
            IRemedyConsumer remedyConsumer)
        {
            _tunCommunicationFactory = tunCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _certificateProvider = certificateProvider;
        }

        public IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName)
        {
            // Null when there is no authorization data or no token whose site name matches
            // exactly; the ?. chain then makes gatewayInfo null as well.
            EntitlementToken entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
            GatewayInfo gatewayInfo = entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            // One null check covers both a missing site and a missing gateway, so callers must
            // handle a null result.
            if (gatewayInfo == null)
                return null;

            var controlChannelFactory = new ControlChannelFactory(entitlementToken.SiteInfo.ApiVersion, siteName, gatewayName,
                _tunCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, _certificateProvider,
                _timeoutSettings.ConnectionTimeout, gatewayInfo.ControlChannelUrl);

            // Each GatewayLogic gets its own timeout instance, because GatewayLogic changes its
            // behavior and buffer.
            var backoffTimeout = TimeoutSettings.CreateBackoffTimeout();
            return new GatewayLogic(siteName, gatewayName, controlChannelFactory, _tokenProvider, _untrustedTokenConsumer, backoffTimeout);
        }
    }
}
