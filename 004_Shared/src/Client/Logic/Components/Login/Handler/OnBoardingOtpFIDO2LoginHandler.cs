/*
 * Runs the on-boarding step in which the one-time code comes from a FIDO2 security key instead of
 * being typed. Filling in the action starts a background task that keeps asking the key to
 * register or authenticate against the seed's challenge. It stops when it gets a non-empty result
 * with no error, then sends that result to the controller for validation. The task shares a
 * FIDO2OtpTask with the handler: its Canceled flag stops the task from reporting, and its
 * HasResult flag gates HandleInput. HandleInput then fetches the entitlement token and moves on to
 * logging in.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Actions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using FIDO2Error = Shared.FIDO2.FIDO2Error;
using Shared.Http.Exceptions;
using Shared.Openssl;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpFIDO2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly IdentityProvider _provider;
        private readonly LoginState _previousState;
        private readonly IFIDO2Communication _fido2Communication;
        /// <summary>
        /// Set each time a task starts and cleared by HandleInput, HandleCancel and CleanUp. While
        /// it is null, HandleInput goes ahead without waiting.
        /// </summary>
        private FIDO2OtpTask _fido2Task;

        public OnBoardingOtpFIDO2LoginHandler(
            IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            IFIDO2Communication fido2Communication, 
            IdentityProvider provider,
            LoginData loginData, LoginState previousState)
            : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _previousState = previousState;
            _fido2Communication = fido2Communication;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Cannot use FIDO2 key for authentication if device is locked. So never auto login.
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
            // The running task cannot be stopped directly. This flag makes it return after its
            // current key call and keeps its finally block from reporting.
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
            }
            _fido2Task = null;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.IdentityProviderName = _provider?.DisplayName;
            action.FIDO2 = true;
            // The cast assumes the seed is a FIDO2Otp. The factory creates this handler only for
            // that seed type; any other type would throw InvalidCastException here.
            action.IsFIDO2RegistrationFlow = ((FIDO2Otp) LoginData.OnBoardingOtpSeed).IsRegistrationFlow;
            StartOtpTask(action);
        }

        private void StartOtpTask(OnBoardingOtpAction action)
        {
            // Each start creates its own task object, captured by the closure. A canceled older
            // task therefore keeps reading its own flag after _fido2Task points to a newer one.
            FIDO2OtpTask fido2Task = new FIDO2OtpTask();

            fido2Task.Task = Task.Run(async () =>
            {
                try
                {
                    string otp = null;
                    var fido2Request = (FIDO2Otp) LoginData.OnBoardingOtpSeed;
                    // Starts at NO_ERROR. A key call that returns no error but an empty result
                    // matches it, so it is simply retried after the pause.
                    FIDO2ErrorCode lastErrorCode = FIDO2ErrorCode.NO_ERROR;

                    while (fido2Task.Canceled == false)
                    {
                        var fido2Error = new FIDO2Error {error_code = FIDO2ErrorCode.NO_ERROR};

                        if (fido2Request.IsRegistrationFlow)
                        {
                            FIDO2Result fido2Result = await _fido2Communication.Register(fido2Request.Challenge);
                            otp = fido2Result.Result;
                            fido2Error = fido2Result.ErrorCode;
                        }
                        else
                        {
                            FIDO2Result fido2Result = await _fido2Communication.Authenticate(fido2Request.Challenge);
                            otp = fido2Result.Result;
                            fido2Error = fido2Result.ErrorCode;
                        }

                        // Checked right after the key call because a cancel can arrive while the
                        // key is waiting for the user. Returning here skips validation, and the
                        // finally block sees the flag and reports nothing.
                        if (fido2Task.Canceled)
                        {
                            return;
                        }

                        if (!string.IsNullOrEmpty(otp) && fido2Error.error_code == FIDO2ErrorCode.NO_ERROR)
                        {
                            break;
                        }

                        // Only a change of error code is logged and acted on; a repeat of the same
                        // code just waits 500 ms and calls the key again. For example, three
                        // PIN_REQUIRED results in a row set the unlock message once and then wait
                        // twice.
                        if (lastErrorCode == fido2Error.error_code)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                        else
                        {
                            lastErrorCode = fido2Error.error_code;
                            Log.Error($"Error while using FIDO2 devices. Error code: {fido2Error.error_code}");
                            if (fido2Error.ShouldRetry())
                            {
                                // We want to retry again, but with a new challenge
                                action.ErrorMessage = null;
                                RequestNewInput(action, false);
                            }
                            else if (fido2Error.IsInvalidKey())
                            {
                                // Authenticating using a non-registrated key
                                action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
                                RequestNewInput(action, false);
                            }
                            else if (fido2Error.error_code == FIDO2ErrorCode.PIN_REQUIRED)
                            {
                                // Authenticating with a device with PIN code requested, but not supported
                                action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2UnlockKeyError);
                                RequestNewInput(action, false);
                            }
                            else
                            {
                                // The flag is set before Finish, as in the catch below, and the
                                // task ends here: the failed result is not validated and the
                                // finally block raises no processing.
                                fido2Task.Canceled = true;
                                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                                return;
                            }
                        }
                    }
                    // Reached with a result, or when a cancel ends the loop; then a failed
                    // attempt's empty but not null result still reaches validation.
                    if (otp != null)
                    {
                        // The flag is passed by ref, so validation reads its live value and can
                        // see a cancel raised while it runs.
                        LoginApi.ValidateOnBoardingOtp(LoginData.OnBoardingOtpSeed, otp, ref fido2Task.Canceled);
                    }
                }
                catch (ErrorMessageException e)
                {
                    // Only ErrorMessageException is caught; its text becomes the error carried
                    // back to provider selection. Other exceptions stay in the Task, and the
                    // finally block still reports a result for them.
                    fido2Task.Canceled = true;
                    Finish(new LoginHandlerResult(LoginState.SelectedProvider, new ErrorMessage(e.Message)));
                }
                finally
                {
                    // Runs on every exit that was not canceled, including after validation, so
                    // HasResult marks the end of the task whether validation succeeded or threw.
                    if (fido2Task.Canceled == false)
                    {
                        fido2Task.HasResult = true;
                        RequireProcessing();
                    }
                }
            });
            _fido2Task = fido2Task;
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.SelectedProvider, error));
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // Input is ignored until the task has reported. A null task passes this guard, so the
            // token is requested straight away.
            if (_fido2Task != null && _fido2Task.HasResult == false)
            {
                Log.Warn("Retry requested while push task is still running?");
                return;
            }

            try
            {
                // A failure to get the entitlement token sends the user back to provider selection
                // with the global error.
                LoginApi.RetrieveEntitlementToken(LoginData);
                Finish(LoginState.LoggingIn);
            }
            catch (ErrorMessageException e)
            {
                GoBackToLogin(e.UiError.GlobalError);
            }
            _fido2Task = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            // Unlike the push handler, cancel always leaves the step. It flags any running task,
            // then returns to the state the handler was created from.
            Log.Info("Cancelling on-boarding with FIDO2.");
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
                _fido2Task = null;
                action.WaitingPush = false;
            }
            Finish(_previousState);
        }
    }
}
