/*
 * Builds the login handler for each step of the login flow from one set of dependencies supplied
 * at construction, and passes each handler only the subset it uses. For provider-specific
 * handlers, the identity provider in LoginData makes the choice itself. The controller URL,
 * certificate trust and identity provider steps get fixed handler types. For on-boarding OTP, the
 * handler is picked from the runtime type of the seed in LoginData, so one call serves push, FIDO2
 * and typed codes.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.App.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    public class LoginHandlerFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ActionCenter _actionCenter;
        /// <summary>
        /// Only the FIDO2 on-boarding handler receives this; no other handler built here uses it.
        /// </summary>
        private readonly IFIDO2Communication _fido2Communication;
        private readonly ControllerLoginApi _controllerLoginApi;

        public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi, IFIDO2Communication fido2Communication)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _actionCenter = actionCenter;
            _controllerLoginApi = controllerLoginApi;
            _fido2Communication = fido2Communication;
        }

        public ILoginHandler CreateFromProvider(LoginData loginData)
        {
            // Leaves the choice of handler type to the identity provider, which receives every
            // dependency except the FIDO2 channel.
            return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage, loginData);
        }

        public ControllerUrlLoginHandler CreateControllerUrlLoginHandler(string providedControllerUrl, LoginData loginData)
        {
            return new ControllerUrlLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, _secureStorage, loginData, providedControllerUrl);
        }

        public TrustCertificateLoginHandler CreateTrustCertificateLoginHandler(LoginData loginData)
        {
            return new TrustCertificateLoginHandler(_actionCenter, _secureStorage, loginData);
        }

        public IdentityProviderLoginHandler CreateIdentityProviderLoginHandler(LoginData loginData)
        {
            return new IdentityProviderLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, loginData);
        }

        public ConnectLoginHandler<OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData, LoginState previousState)
        {
            var provider = loginData.IdentityProvider;

            var seed = loginData.OnBoardingOtpSeed;
            // A PushOtp seed gets the push handler and a FIDO2Otp seed gets the FIDO2 handler. Any
            // other seed falls through to the typed-code handler, including a null one, because a
            // type test is false for null.
            if (seed is PushOtp)
            {
                return new OnBoardingOtpPushLoginHandler(_actionCenter, _controllerLoginApi, provider, loginData, previousState);
            }
            else if (seed is FIDO2Otp)
            {
                return new OnBoardingOtpFIDO2LoginHandler(_actionCenter, _controllerLoginApi, _fido2Communication, provider, loginData, previousState);
            }
            else
            {
                return new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, loginData, provider, previousState);
            }
        }
    }
}
