using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Remedy
{
    public partial class OtpRemedyHandler
    {
        /// <summary>
        /// Runs the security key exchange on a worker task and loops until it yields a code, the
        /// user cancels, or an error ends it. The cancel handler is wired here too.
        /// </summary>
        internal void StartFIDO2OtpTask(OtpAction action, FIDO2Otp fido2Request)
        {
            var fido2Task = new FIDO2OtpTask();

            fido2Task.Task = Task.Run(async () =>
            {
                try
                {
                    string otp = null;

                    var lastErrorCode = FIDO2ErrorCode.NO_ERROR;
                    // The loop ends in one of three ways: a code arrives, the cancel flag is set,
                    // or a non-retry error is shown and the same error then repeats silently.
                    while (!fido2Task.Canceled)
                    {
                        // it is important, that we do not hold a lock during this operation.
                        // Otherwise the whole UI might freeze when a web authn registration/authentication is running

                        FIDO2Error fido2Error;
                        if (fido2Request.IsRegistrationFlow)
                        {
                            FIDO2Result result = await Logic.FIDO2Communication.Register(fido2Request.Challenge);
                            otp = result.Result;
                            fido2Error = result.ErrorCode;
                        }
                        else
                        {
                            FIDO2Result result = await Logic.FIDO2Communication.Authenticate(fido2Request.Challenge);
                            otp = result.Result;
                            fido2Error = result.ErrorCode;
                        }

                        // The user may have cancelled while the key operation was awaited. Stop
                        // here so no error or success is shown for an action that has already been
                        // removed.
                        if (fido2Task.Canceled)
                        {
                            return;
                        }

                        var receivedKey = !String.IsNullOrEmpty(otp);
                        // #1 operation was successful. We leave with a token to use.
                        if (receivedKey && fido2Error.error_code == FIDO2ErrorCode.NO_ERROR)
                        {
                            break;
                        }

                        // A repeated error is not shown again. The loop only sleeps and retries,
                        // so the same message does not flash up again and again.
                        if (lastErrorCode == fido2Error.error_code)
                        {
                            // we need to sleep a bit, in case we start the registration/authentication several times in a row
                            // this will happen if we retriggered without user interaction in between
                            Thread.Sleep(500);
                            continue;
                        }

                        // This is remembered only after the repeat check, so the first occurrence
                        // of each distinct error is always shown once.
                        lastErrorCode = fido2Error.error_code;

                        var errorMessage = (ErrorMessage)null;
                        var processing = false;
                        if (fido2Error.IsInvalidKey())
                        {
                            errorMessage = new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
                        }
                        else if (fido2Error.error_code == FIDO2ErrorCode.PIN_REQUIRED)
                        {
                            errorMessage = new ErrorMessage(DisplayMessages.FIDO2UnlockKeyError);
                        }
                        else if (fido2Error.ShouldRetry())
                        {
                            // we jump back to the beginning in order to trigger the registration/authentication again
                            processing = true;
                        }
                        else
                        {
                            Log.Error(string.Format("Error while using FIDO2 devices. Error code: {0}", fido2Error.error_code));
                            errorMessage = new ErrorMessage(DisplayMessages.InternalError);
                        }

                        // If the error should be retried, the message stays null and Processing
                        // stays true, so the user sees the spinner while the loop starts the key
                        // operation again.
                        action.ErrorMessage = errorMessage;
                        action.Processing = processing;
                        RequestNewInput(action);

                        errorMessage = null;
                    }

                    // The code is null only when the loop ended by cancellation.
                    if (otp != null)
                    {
                        var request = new OtpRequestInformation(action.RemedyProperties, otp, null,
                                action.Timeout, false, true, action.SendPassword);
                        // Passing the cancel flag by ref lets a later cancel reach the validation
                        // call.
                        Logic.ValidateOtp(request, ref fido2Task.Canceled);
                    }
                }
                catch (Exception e)
                {
                    // Any failure, e.g. of the key device, is shown. Setting this flag stops the
                    // finally block from reporting success after an error.
                    fido2Task.Canceled = true;
                    action.ErrorMessage = new ErrorMessage(e.Message);
                    action.Processing = false;
                    RequestNewInput(action);
                }
                finally
                {
                    // Success is shown only when the task was neither cancelled nor failed.
                    if (!fido2Task.Canceled)
                    {
                        action.FIDO2Task = null;
                        ShowSuccessfulFeedback(action);
                    }
                }
            });

            action.ResetEvents();
            // ResetEvents above clears old handlers first, so each restart has exactly one cancel
            // handler.
            action.OnCancel += () =>
            {
                Log.Info("Cancelling FIDO2 remedy.");
                fido2Task.Canceled = true;
                action.FIDO2Task = null;
                Logic.RemoveRequest(action);
            };

            action.FIDO2Task = fido2Task;
        }
    }
}
