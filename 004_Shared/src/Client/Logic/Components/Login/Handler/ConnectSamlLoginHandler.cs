using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Logs in through a browser single-sign-on flow; first the current token is tried, then a
    /// provider handler renews it.
    /// </summary>
    public class ConnectSamlLoginHandler : ConnectLoginHandler<SamlLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;

        private ProviderHandler _providerHandler;

        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, LoginData loginData, SamlProvider provider) : base(actionCenter, controllerLoginApi, loginData)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
        }

        protected override void DefaultActionData(SamlLoginAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.IdentityProviderName = _provider?.DisplayName;
        }

        protected override void CleanUp()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Never auto-logs in, because the provider flow needs the user.
            return false;
        }

        protected override string AutoLoginText(SamlLoginAction action)
        {
            return DisplayMessages.AutoLoginSamlStatusMessage;
        }

        protected override void RemoveErrorMessages(SamlLoginAction action)
        {
            // do nothing here, because when returning to login the connecting to state does not need to be repeated.
        }

        protected override void HandleInput(SamlLoginAction action)
        {
            // Blocks a second submit while a provider flow is already running.
            if (action.LoginInProgress && !_tryProviderLogin)
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.SamlAlreadyConnectedError);
                RequestNewInput(action);
                return;
            }

            if (!ValidateLogin(action) && !_tryProviderLogin)
            {
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(ActionCenter, _provider);
                // The callback comes back later through HandleSamlHandlerInput; this call only
                // shows the waiting state.
                _providerHandler.RenewToken(0, () => HandleSamlHandlerInput(action), false);
                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                // after the saml authentication finishes
                action.LoginInProgress = false;
                // in case there is no error message, there should be one:
                _tryProviderLogin = false;
                // Makes sure a failed retry always shows some error instead of returning silently.
                if (!ErrorMessage.HasError(action.ErrorMessage))
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);

                CleanProviderHandler();
                _provider.CleanUp();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// handles cancel of the main popup (not the sso popup which can be for the
        /// authentication cancel button as well)
        /// </summary>
        /// <param name="action"></param>
        protected override void HandleCancel(SamlLoginAction action)
        {
            // if there is any login going on, clean it up and return to authentication text entry
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
                return;
            }

            // cancel click from provider page is handled within the SamlProviderHandler
            // if nothing going on, go back to the authentication selection
            Finish(LoginState.IdentityProvider);
        }

        private void HandleSamlHandlerInput(SamlLoginAction action)
        {
            // Set before the UI re-entry so the next HandleInput treats it as the retry following
            // provider authentication.
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();

            RequestNewInput(action, true);

            // Causes LoginLogic to call Process on this handler again instead of moving on to a
            // new one.
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }
        
        /// <summary>
        /// Tries to validate the login with the current token. 
        /// If the login is not possible, this can either just return false (in case of a not needed redirect(besides the first login))
        /// or it uses a provider(securetoken or identityprovider) to get a new token.
        /// </summary>
        /// <returns> Returns if the login is already done </returns>
        private bool ValidateLogin(SamlLoginAction action)
        {
            try
            {
                Login();
                StoreLoginDetails();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                // do nothing here, as it is the regular case, when the saml token is not correct and has to be refreshed
                return false;
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    action.ErrorMessage = errorMessageException.UiError.IfLocalOtherwiseGlobalError();
                    return false;
                }
            }
            catch (ErrorMessageException errorMessageException)
            {
                action.ErrorMessage = errorMessageException.UiError.IfLocalOtherwiseGlobalError();
                return false;
            }
        }
    }
}
