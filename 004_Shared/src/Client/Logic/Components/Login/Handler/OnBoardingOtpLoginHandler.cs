/*
 * Handles the on-boarding step in which the user types a one-time code, which may answer a RADIUS
 * challenge. DefaultActionData builds the prompt from the controller's message and the seed.
 * HandleInput validates the code synchronously, then fetches the entitlement token and moves on to
 * logging in. Validation errors re-prompt with field messages, and a failed precondition returns
 * to provider selection. A RADIUS reinitialize request fetches a fresh seed before asking again.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly IdentityProvider _provider;
        private readonly LoginState _previousState;
        /// <summary>
        /// Passed by ref into validation; HandleCancel sets it.
        /// </summary>
        private bool _cancelled;

        public OnBoardingOtpLoginHandler(
            IActionCenterProvider actionCenter,
            ControllerLoginApi controllerLoginApi,
            LoginData loginData, IdentityProvider provider, LoginState previousState)
            : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _previousState = previousState;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Cannot use a OTP code for authentication. Never auto login.
            return false;
        }

        protected override string AutoLoginText(OnBoardingOtpAction action)
        {
            return DisplayMessages.AutoLoginOnboardingStatusMessage;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            action.PinErrorMessage = null;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            
            // Initialize default message
            var message = DisplayMessages.DefaultOnBoardingOtpMessage;

            // Show radius dynamic text, if any
            if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
            {
                // The default prompt is used only when the controller sent no message or an empty
                // one. Otherwise, RADIUS placeholders in the controller's message are filled from
                // the seed.
                message = Remedy.Types.Otp.RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
            }

            action.Message = message;
            action.IdentityProviderName = _provider?.DisplayName;

            // Lets the seed add its own fields to the action; nothing is added when there is no
            // seed.
            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            if (action.Otp == null)
            {
                // A missing entry becomes an empty string, so validation always receives a string
                // and an empty code is still validated.
                action.Otp = "";
            }

            try
            {
                // The inner try keeps a token failure apart from a validation failure. A token
                // error goes back to provider selection, whereas the outer ErrorMessageException
                // catch would re-prompt for the code.
                LoginApi.ValidateOnBoardingOtp(LoginData.OnBoardingOtpSeed, action.Otp, ref _cancelled);

                try
                {
                    LoginApi.RetrieveEntitlementToken(LoginData);
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException e)
                {
                    GoBackToLogin(e.UiError.GlobalError);
                }
            }
            catch (ErrorMessageException e)
            {
                // The global error goes to the form and the local error to the code field, so the
                // user can correct the entry.
                action.ErrorMessage = e.UiError.GlobalError;
                action.PinErrorMessage = e.UiError.LocalError;

                action.ExtraMessage = e.UiError.ExtraMessage;

                RequestNewInput(action, false);
            }
            catch (HttpPreconditionFailedException)
            {
                /* Precondition error occurs if the otp seed deployed in the controller
                 * was somehow altered since the initial request or the seed was 
                 * already used.
                 * Simply retry by going back to the controller url
                 */
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            }
            catch (RadiusReinitializeException e)
            {
                action.PinErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraMessage = e.ExtraMessage;
                // Radius re-initialize
                try
                {
                    // If fetching the new seed fails with ErrorMessageException, the old seed is
                    // kept. Either way, the user is prompted again with the re-enter message.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException)
                {
                    // Do nothing, just go back to the previous screen
                }
                RequestNewInput(action, false);
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.SelectedProvider, error));
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            // The flag is set first, then the provider token is discarded, and the step returns to
            // the state the handler was created from.
            _cancelled = true;
            // Don't save anything if user cancels!
            _provider.DiscardToken();
            Finish(_previousState);
        }
    }
}
