/*
 * Runs push OTP validation for an OtpAction on a background task and turns its outcome into UI
 * requests. StartOtpTask starts the task, rewires the action's retry and cancel handlers, and
 * records the task in action.PushTask. When the task ends without being cancelled, it queues the
 * action again, and Process then routes it to HandlePushResult. That method waits for the finished
 * task and either removes the request or shows the error. action.PushTask is the shared state: it
 * is non-null while a push is outstanding, and it is reset to null after a cancel or after a
 * result is handled.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Remedy
{
    public partial class OtpRemedyHandler
    {
        internal void StartOtpTask(OtpAction action)
        {
            var pushTask = new PushOtpTask();
            // The request sends the literal "push" as its OTP with no RADIUS state and Push set to
            // true. Canceled is passed by ref, so ValidateOtp reads the live field, which OnCancel
            // can set later.
            pushTask.Task =
                Task.Run(() =>
                {
                    try
                    {
                        var request = new OtpRequestInformation(action.RemedyProperties, "push", null,
                                action.Timeout, true, false, action.SendPassword);
                        Logic.ValidateOtp(request, ref pushTask.Canceled);
                    }
                    finally
                    {
                        // The finally block runs on success and on exception alike. HasResult and
                        // the re-queue let Process pick up the outcome, and a thrown exception
                        // stays in the Task for HandlePushResult to observe.
                        if (!pushTask.Canceled)
                        {
                            pushTask.HasResult = true;
                            Logic.EnqueueAction(action);
                        }
                    }
                });

            action.ResetEvents();
            action.OnUserInput += () =>
            {
                // A retry is ignored while a push is outstanding. Otherwise StartOtpTask runs
                // again and replaces PushTask with the new task.
                if (action.PushTask != null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }

                StartOtpTask(action);
                action.Processing = true;
                RequestNewInput(action);
            };
            action.OnCancel += () =>
            {
                // With no push outstanding, cancel removes the whole request. With a push running,
                // it only stops that push and shows the input again.
                if (action.PushTask == null)
                {
                    Logic.RemoveRequest(action);
                    return;
                }

                // The pushTask captured from this call is flagged, so its finally block neither
                // sets HasResult nor re-queues the action.
                pushTask.Canceled = true;
                action.Processing = false;
                RequestNewInput(action);
                action.PushTask = null;
            };

            action.PushTask = pushTask;
        }

        void HandlePushResult(OtpAction action)
        {
            // Nothing is done until the background task has finished and was not cancelled.
            if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult) return;
            //push is nonblocking and lets system returns once push has been sent
            try
            {
                // Wait rethrows any exception from the task wrapped in an AggregateException.
                action.PushTask.Task.Wait();
                Logic.RemoveRequest(action);
            }
            catch (AggregateException e)
            {
                // Handle marks ErrorMessageException instances as handled and shows their message.
                // Any other exception type returns false, so Handle rethrows those inside a new
                // AggregateException.
                e.Handle(
                    ex =>
                    {
                        // we already handle push messages which come in later
                        // as validateOtp and push are nonblocking
                        var exception = ex as ErrorMessageException;
                        if (exception == null) return false;

                        action.ErrorMessage = exception.UiError.IfGlobalOtherwiseLocalError();
                        action.ExtraErrorMessage = exception.UiError.ExtraMessage;
                        action.Processing = false;
                        RequestNewInput(action);
                        return true;
                    });
            }
            finally
            {
                // PushTask is cleared on every path, so the next user input can start a fresh
                // push.
                action.PushTask = null;
            }
        }
    }
}
