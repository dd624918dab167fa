/*
 * Base for login-step handlers. Each step fills one action object, has the UI show it through the
 * action center, and reports the next login state through a TaskCompletionSource. Start subscribes
 * to the action's input and cancel events; plain input completes the task with NeedsProcessing,
 * and the caller then calls Process, which runs the subclass's HandleInput on a fresh task that
 * Finish completes. AutoLogin runs the same HandleInput synchronously with input requests
 * suppressed, and succeeds only if the step finished without the user. _resultLock and
 * _finishedResult keep the first Finish result and keep a finished handler's action off the action
 * center, even when Finish races with another thread.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// ErrorMessage is only set by the two-argument constructor; the parameterless one leaves both
    /// properties at their defaults.
    /// </summary>
    public class LoginHandlerResult
    {
        public LoginState LoginState { get; private set; }
        public ErrorMessage ErrorMessage { get; private set; }

        public LoginHandlerResult()
        {
        }

        public LoginHandlerResult(LoginState loginState)
        {
            LoginState = loginState;
        }

        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }
    }

    public abstract class LoginHandler<T> : ILoginHandler where T : ILoginAction, new()
    {
        protected readonly IActionCenterProvider ActionCenter;
        private readonly T _consumerAction;
        /// <summary>
        /// Replaced by Process for each processing round, because the previous task already
        /// completed with NeedsProcessing.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;
        /// <summary>
        /// While true, RequestNewInput drops every request that is not marked as authenticating.
        /// </summary>
        private bool _autoStartOngoing;
        private readonly object _resultLock = new object();
        /// <summary>
        /// The first result passed to Finish; it is never reset, so every later Process returns it.
        /// </summary>
        private LoginHandlerResult _finishedResult;

        protected abstract bool CanAutoLogin(bool allowAutoLogin);
        protected abstract void HandleInput(T action);
        protected abstract void HandleCancel(T action);
        protected abstract void DefaultActionData(T action);
        protected abstract string AutoLoginText(T action);
        protected abstract void RemoveErrorMessages(T action);

        public virtual LoginState StateToFixPrerequisites => LoginState.ControllerUrl;

        protected LoginHandler(T action, IActionCenterProvider actionCenter)
        {
            _consumerAction = action;
            ActionCenter = actionCenter;
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        protected LoginHandler(IActionCenterProvider actionCenter)
        {
            _consumerAction = new T();
            ActionCenter = actionCenter;
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        /// <summary>
        /// Returns true only if HandleInput completed the task during this call; for example, a
        /// validation failure calls RequestNewInput, which is suppressed here, so the task stays
        /// pending and the result is false.
        /// </summary>
        public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false)
        {
            var action = _consumerAction;
            action.WizardEnabled = false;

            loginResult = null;

            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return false;
            }

            _autoStartOngoing = true;

            DefaultActionData(_consumerAction);

            if (displayAction)
            {
                // Marking the request as authenticating bypasses the autostart suppression so the
                // UI shows the action.
                RequestNewInput(_consumerAction, true);
            }

            ActionCenter.StatusMessage = AutoLoginText(_consumerAction);

            HandleInput(_consumerAction);

            _autoStartOngoing = false;

            if (!displayAction)
            {
                // Errors from a silent attempt are cleared so they do not appear when the user
                // later sees the action.
                RemoveErrorMessagesInternal(_consumerAction);
            }

            if (!_taskSource.Task.IsCompleted)
            {
                Log.Debug("Task could not complete on autologin");
                return false;
            }

            loginResult = _taskSource.Task.Result;
            Log.Debug(string.Format("Task completed on autologin with next state '{0}'", loginResult));
            return true;
        }

        public virtual void CheckPrerequisites()
        {
        }

        public Task<LoginHandlerResult> Start(ErrorMessage errorMessage = null)
        {
            Log.Info("User input required for '" + GetType().Name + "'.");
            var action = _consumerAction;
            action.ErrorMessage = errorMessage;
            DefaultActionData(_consumerAction);
            action = _consumerAction;
            // DefaultActionData may already have finished the step (a login-profile provider), in
            // which case no events are subscribed and the completed task is returned.
            if (action.GotoAuthentication)
            {
                return _taskSource.Task;
            }
            action = _consumerAction;
            action.OnUserInput += HandleInputLoginAction;
            action = _consumerAction;
            action.OnCancel += HandleCancelLoginAction;
            RequestNewInput(_consumerAction);
            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> Process()
        {
            // The finished check and the task replacement happen under the same lock as Finish, so
            // a result is never lost between them.
            RemoveErrorMessagesInternal(_consumerAction);
            lock (_resultLock)
            {
                // A Finish that came in on another thread after NeedsProcessing (the action was
                // answered again) found the task completed already; its result is what follows.
                if (_finishedResult != null)
                {
                    return Task.FromResult(_finishedResult);
                }

                _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            }
            HandleInput(_consumerAction);
            return _taskSource.Task;
        }

        private void HandleInputLoginAction()
        {
            var action = _consumerAction;
            // Navigation requests are checked before the input itself is processed.
            if (action.GotoControllerUrl)
            {
                Log.Debug("GotoControllerUrl");
                Finish(new LoginHandlerResult(LoginState.ControllerUrl));
            }
            else
            {
                action = _consumerAction;
                if (action.GotoProvider)
                {
                    Log.Debug("GotoIdentityProvider");
                    Finish(new LoginHandlerResult(LoginState.IdentityProvider));
                }
                else
                {
                    Log.Debug("Process new action data");
                    // The action is shown as authenticating, and completing with NeedsProcessing
                    // hands the real work to the caller's Process call.
                    RequestNewInput(_consumerAction, true);
                    RequireProcessing();
                }
            }
        }

        protected void RequireProcessing()
        {
            // Uses SetResult, so the current task must still be pending.
            _taskSource.SetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleCancelLoginAction()
        {
            Log.Debug("Process cancel for action");
            // The action is shown as authenticating first, then the subclass decides where
            // cancelling leads.
            RequestNewInput(_consumerAction, true);
            HandleCancel(_consumerAction);
        }

        public void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");
            var action = _consumerAction;
            // Unsubscribing keeps later UI events from reaching a finished handler.
            action.OnUserInput -= HandleInputLoginAction;
            action = _consumerAction;
            action.OnCancel -= HandleCancelLoginAction;
            CleanUp();
            lock (_resultLock)
            {
                // Only the first result is kept, and TrySetResult does nothing if the task has
                // already completed, for example with NeedsProcessing.
                _finishedResult = _finishedResult ?? result;
                ActionCenter.RemoveRequest(_consumerAction, true);
                _taskSource.TrySetResult(result);
            }
        }

        protected virtual void CleanUp()
        {
        }

        protected void RequestNewInput(T action, bool authenticating = false)
        {
            // During autostart only authenticating requests reach the action center.
            if (_autoStartOngoing && !authenticating)
            {
                Log.Debug("No action data requested because autostart is ongoing");
            }
            else
            {
                Log.Debug("Request new data for action");
                action.Authenticating = authenticating;
                ActionCenter.RequestNewInput(action);
                // A Finish on another thread while this handler still handled input has taken the
                // action back already; a finished handler's action must not stay pending.
                lock (_resultLock)
                {
                    if (_finishedResult != null) ActionCenter.RemoveRequest(action, true);
                }
            }
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            // The base clears the general error, and the subclass hook clears its own fields.
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }
}
