/*
 * Drives a user-name-and-password login. The form is filled from the remember flag and any stored
 * credentials. Empty input is rejected before the controller is called. Otherwise the credentials
 * go to the provider and Login runs. After a successful login, or one that needs OTP onboarding,
 * StoreSettings saves the remember choice, the selected provider and the stored credentials, but
 * not in service mode. Controller errors are split into a global message and a credentials field
 * message, and new input is requested.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Handles automatic and manual login with a user name and password
    /// </summary>
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISettingsManager _settingsManager;
        private readonly CredentialProvider _provider;

        /// <summary>
        /// This constructor has no display message set, so the base uses the default authentication
        /// messages.
        /// </summary>
        public ConnectCredentialsLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager
            , LoginData loginData, CredentialProvider provider) : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _secureStorage = secureStorage;
            _settingsManager = settingsManager;
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            action.RememberMe = _provider.RememberMe();
            action.CredentialStorageAvailable = _secureStorage.Available();

            // Only visually indicate the credential in the UI, do not necessarily use it for automatic logins
            var storedCredentials = _secureStorage.FetchCredentials();
            // With nothing stored, both fields stay null and the form starts empty.
            action.Username = storedCredentials?.Username;
            action.Password = storedCredentials?.Password;

            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.IdentityProviderName = _provider.DisplayName;
        }

        protected override string AutoLoginText(CredentialsLoginAction action)
        {
            // A null user name is inserted as empty text by string.Format.
            return string.Format(DisplayMessages.AutoLoginCredentialsStatusMessage, action.Username);
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // In service mode this is always true. Otherwise both flags are needed; for example,
            // allowAutoLogin true with RememberMe false gives false.
            return _settingsManager.IsService || (allowAutoLogin && _provider.RememberMe());
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
            // Only the field-level message is cleared; ErrorMessage is left as it is.
            action.CredentialsErrorMessage = null;
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            var username = action.Username;
            var password = action.Password;

            // check if everything is entered, otherwise request input again
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Log.Debug("No credentials provided.");
                // An empty field, for example a user name with no password, never reaches the
                // controller and shows the general authentication-failed text.
                action.CredentialsErrorMessage = new ErrorMessage((new AuthenticationDisplayMessages()).AuthenticationFailed);
                RequestNewInput(action);
                return;
            }

            var credentials = new Credentials(username, password);
            // The credentials stay on the provider even if the login below fails.
            _provider.Credentials = credentials;

            try
            {
                Login();
                // Settings are saved only after the controller accepts the login, so a failed
                // attempt neither remembers nor removes stored credentials.
                StoreSettings(action, credentials);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                // this exception implies that at the first time sigining in with a local user, 
                // signin is successfull. But otp is required. Thus do:
                // - get otp message from exception
                // - get otp seed
                // - store selected provider
                // - change state to onboarding
                LoginData.OnBoardingOtpMessage = e.OtpMessage;

                // Settings are saved before the OTP seed is fetched, so they persist even if that
                // fetch fails and the form is shown again.
                StoreSettings(action, credentials);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    // The global part goes to the form-wide message and the local part to the
                    // credentials field. Either one may be null.
                    action.ErrorMessage = errorMessageException.UiError.GlobalError;
                    action.CredentialsErrorMessage = errorMessageException.UiError.LocalError;
                    RequestNewInput(action);
                }
            }
            catch (ErrorMessageException errorMessageException)
            {
                action.ErrorMessage = errorMessageException.UiError.GlobalError;
                action.CredentialsErrorMessage = errorMessageException.UiError.LocalError;
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Service mode skips all persistence. Otherwise the remember flag and the selected
        /// provider are always saved. RememberMe true stores the client certificate and then the
        /// credentials. RememberMe false deletes any stored credentials.
        /// </summary>
        private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
        {
            if (_settingsManager.IsService)
            {
                return;
            }

            _provider.SetRememberMe(action.RememberMe);
            SelectedProviderExtensions.SetSelectedProvider(_settingsManager, _provider);

            if (action.RememberMe)
            {
                StoreLoginDetails();

                _secureStorage.StoreCredentials(credentials);
            }
            else
            {
                _secureStorage.RemoveCredentials();
            }
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            // Cancelling returns to identity provider selection and does not save anything.
            Finish(LoginState.IdentityProvider);
        }
    }
}
