/*
 * Runs the on-boarding step in which the controller waits for the user to approve a push
 * notification instead of a typed code. Filling in the action starts a background task that calls
 * the controller's validation with a fixed code. Unless canceled, the task sets HasResult and asks
 * for processing once that call returns or throws. HandleInput then has three roles: with no task
 * it starts a new one as a retry, with an unfinished task it ignores input, and with a finished
 * task it surfaces the outcome and, on success, fetches the entitlement token.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Actions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly IdentityProvider _provider;
        private readonly LoginState _previousState;
        private PushOtpTask _pushTask;

        public OnBoardingOtpPushLoginHandler(
            IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            IdentityProvider provider,
            LoginData loginData, LoginState previousState)
            : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _previousState = previousState;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Disable autologin for push OTP
            return false;
        }

        protected override string AutoLoginText(OnBoardingOtpAction action)
        {
            return DisplayMessages.AutoLoginOnboardingStatusMessage;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        protected override void CleanUp()
        {
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
            }
            _pushTask = null;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            // Any %RADIUS_MESSAGE% placeholder is removed. The default applies only when the
            // message is null, so an empty message stays empty.
            action.Message = LoginData.OnBoardingOtpMessage?.Replace("%RADIUS_MESSAGE%", string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.IdentityProviderName = _provider?.DisplayName;
            action.Push = true;
            action.WaitingPush = true;
            StartOtpTask();
        }

        private void StartOtpTask()
        {
            PushOtpTask pushTask = new PushOtpTask();

            // The body has no catch, so an exception from validation is stored in the Task and
            // comes back through Wait in HandleInput. The finally block still reports the result.
            pushTask.Task = Task.Run(() =>
            {
                try
                {

                    // The literal "push" is passed as the code. The flag is passed by ref, so
                    // validation reads its current value.
                    LoginApi.ValidateOnBoardingOtp(LoginData.OnBoardingOtpSeed, "push", ref pushTask.Canceled);
                }
                finally
                {
                    if (pushTask.Canceled == false)
                    {
                        pushTask.HasResult = true;
                        RequireProcessing();
                    }
                }
            });
            _pushTask = pushTask;
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // A null task means the previous attempt was canceled or already handled. This path
            // starts a fresh push and keeps the screen waiting.
            if (_pushTask == null)
            {
                // No push task running - Start a new one! - Retry button was pressed
                StartOtpTask();
                action.WaitingPush = true;
                RequestNewInput(action, false);
                return;
            }

            if (_pushTask != null && _pushTask.HasResult == false)
            {
                Log.Warn("Retry requested while push task is still running?");
                return;
            }

            action.WaitingPush = false;

            try
            {
                // HasResult is set in the task's finally block, so by now the task is finishing
                // and Wait returns at once or shortly. Wait rethrows any validation exception
                // wrapped in an AggregateException.
                _pushTask.Task.Wait();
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
            catch (AggregateException ex)
            {
                // Each inner exception is offered to the predicate. If any returns false, Handle
                // throws a new AggregateException out of HandleInput, and the reset of _pushTask
                // below is not reached.
                ex.Handle(e =>
                {
                    var exception = e as ErrorMessageException;
                    if (exception != null)
                    {
                        action.ErrorMessage = exception.UiError.GlobalError;
                        action.PinErrorMessage = exception.UiError.LocalError;
                        action.ExtraMessage = exception.UiError.ExtraMessage;
        
                        // The screen re-prompts; because _pushTask is cleared below, the next
                        // input starts a new push.
                        RequestNewInput(action, false);
                        return true;
                    }

                    if (e is HttpPreconditionFailedException)
                    {
                        /* Precondition error occurs if the otp seed deployed in the controller
                         * was somehow altered since the initial request or the seed was
                         * already used.
                         * Simply retry by going back to the controller url
                         */
                        GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                        return true;
                    }

                    return false;
                });
            }
            _pushTask = null;
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.SelectedProvider, error));
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            // A cancel during a push only stops waiting and keeps the screen up, so the user can
            // retry. A cancel with no running task returns to the state the handler was created
            // from.
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
                _pushTask = null;
                action.WaitingPush = false;
                RequestNewInput(action, false);
            }
            else Finish(_previousState);
        }
    }
}
