/*
 * Moves the login from state to state. Each Process call either continues a handler that asked for
 * more processing, or picks the next handler from the previous result's state, checks that
 * handler's prerequisites, starts it and waits for its result. On the first call, or after
 * RestartFromControllerUrl, TryAutoLogin runs a chain of automatic steps that starts at the
 * controller URL handler. The fields _handler, _loginResult, _previousLoginState and the two flags
 * carry state between calls. Process returns true once the state reaches LoggingIn.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogic : IDisposable
    {
        private readonly LoginData _loginData;
        private readonly bool _autoLogin;
        private readonly LoginHandlerFactory _loginHandlerFactory;
        /// <summary>
        /// Set by RestartFromControllerUrl so that the next Process call runs the auto-login chain
        /// again with the new URL.
        /// </summary>
        private bool _restartWithNewControllerUrl;

        /// <summary>
        /// Used once, by the first controller URL handler, and then cleared.
        /// </summary>
        private string _providedControllerUrl;
        private LoginHandlerResult _loginResult;
        /// <summary>
        /// The state that selected the current handler. It decides whether a prerequisite failure
        /// falls back, and which state the OTP handler returns to.
        /// </summary>
        private LoginState? _previousLoginState;

        private bool _init = true;
        private ILoginHandler _handler;

        public LoginLogic(LoginHandlerFactory loginHandlerFactory, LoginData loginData, bool autoLogin, string providedControllerUrl)
        {
            _loginData = loginData;
            _autoLogin = autoLogin;
            _loginHandlerFactory = loginHandlerFactory;
            
            _providedControllerUrl = providedControllerUrl;
        }

        public void Dispose()
        {
            // Finishing the active handler with LoggingIn releases a Process call that is waiting
            // on its task.
            _handler?.Finish(LoginState.LoggingIn);
        }

        public void RestartFromControllerUrl(string controllerUrl) {
            Log.Info("Received controller URL from the OS.");
            _providedControllerUrl = controllerUrl;
            _restartWithNewControllerUrl = true;
            // The current handler is finished with ControllerUrl, so the Process call waiting on
            // it can return and the next call restarts the chain.
            _handler?.Finish(LoginState.ControllerUrl);
        }

        /// <summary>
        /// Tries to log in. This is done by iterating over login handlers. First we try a controller 
        /// handler and if auto login is possible, we go on to the other handlers based on the 
        /// LoginState. If there is an error, we also go back to the controller handler. Only when we 
        /// are logged in, we dispose this object.
        /// </summary>
        /// <returns> Returns true if it starts an async task or is already logged in, otherwise false </returns>
        public bool Process(ErrorMessage autoLoginErrorMessage)
        {
            Task<LoginHandlerResult> task;

            // NeedsProcessing keeps the same handler: no new handler is chosen and no
            // prerequisites are checked again.
            if (_loginResult?.LoginState == LoginState.NeedsProcessing)
            {
                // go to processing if the result thrown this result
                task = _handler.Process();
            }
            else
            {
                // True means login is already complete, either through auto-login or because the
                // last result was LoggingIn.
                if (PrepareNextTask(_loginData, out var uiError))
                    return true;

                // The message shown follows this priority: an auto-login prerequisite error, then
                // the caller's message, then the error from the last result. For example, a
                // certificate-not-found error takes precedence over a supplied
                // autoLoginErrorMessage.
                var errorMessage = uiError?.IfLocalOtherwiseGlobalError() ?? autoLoginErrorMessage ?? _loginResult?.ErrorMessage;
                task = StartNewLoginTask(errorMessage);

                // A null task means the prerequisite check failed and _loginResult already points
                // to the state that fixes it. The next Process call builds that handler.
                if (task == null)
                {
                    return false;
                }
            }

            // Reading Result blocks this thread until the handler finishes.
            _loginResult = task.Result;

            // Every state other than LoggingIn needs another Process call.
            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        private bool PrepareNextTask(LoginData loginData, out UiError uiError)
        {
            uiError = null;

            // _init is cleared here, so only the first call, or a call after a restart, takes the
            // automatic path.
            if (_init || _restartWithNewControllerUrl)
            {
                _init = false;
                if (TryAutoLogin(loginData, out uiError))
                    return true;
            }
            else
            {
                // With no earlier result, the login starts at the controller URL step.
                var newState = _loginResult?.LoginState ?? LoginState.ControllerUrl;
                if (newState == LoginState.LoggingIn)
                    return true;

                _handler = GetHandler(loginData, newState);
                _previousLoginState = _loginResult?.LoginState;
            }

            return false;
        }

        private Task<LoginHandlerResult> StartNewLoginTask(ErrorMessage errorMessage)
        {
            // Read before the check so that a failure can report where to go next.
            var loginState = _handler.StateToFixPrerequisites;
            try
            {
                _handler.CheckPrerequisites();
            }
            catch (ErrorMessageException e)
            {
                // If no state has been recorded yet, the failure is not turned into a result and
                // the handler starts anyway.
                if (_previousLoginState.HasValue)
                {
                    _loginResult = new LoginHandlerResult(loginState, e.UiError.IfLocalOtherwiseGlobalError());
                    return null;
                }
            }

            return _handler.Start(errorMessage);
        }

        private bool TryAutoLogin(LoginData loginData, out UiError uiError)
        {
            uiError = null;
            var autoLoginDone = false;
            // The URL is handed over only once. Controller URL handlers built later get null.
            _handler = _loginHandlerFactory.CreateControllerUrlLoginHandler(_providedControllerUrl, loginData);
            _providedControllerUrl = null;

            // Each successful automatic step moves to the next state's handler. For example,
            // ControllerUrl, then IdentityProvider, then SelectedProvider, then LoggingIn returns
            // true without any user input.
            while (!autoLoginDone)
            {
                if (_handler.AutoLogin(out var loginHandlerResult, _autoLogin, _restartWithNewControllerUrl))
                {
                    // After a restart only one automatic step runs. The next handler is chosen and
                    // then left for user input.
                    if (_restartWithNewControllerUrl)
                    {
                        _restartWithNewControllerUrl = false;
                        _handler = GetHandler(loginData, loginHandlerResult.LoginState);
                        
                        return false;
                    }

                    if (loginHandlerResult.LoginState == LoginState.LoggingIn)
                        return true;

                    // check for requirements
                    var nextHandler = GetHandler(loginData, loginHandlerResult.LoginState);
                    try
                    {
                        // The handler switches only after its prerequisites pass. A failure ends
                        // the chain on the fixing handler, and the error is passed to the caller
                        // through uiError.
                        nextHandler.CheckPrerequisites();
                        _handler = nextHandler;
                        _previousLoginState = loginHandlerResult.LoginState;
                    }
                    catch (ErrorMessageException e)
                    {
                        uiError = e.UiError;
                        // fall back to the needed handler.
                        _handler = GetHandler(loginData, nextHandler.StateToFixPrerequisites);
                        autoLoginDone = true;
                    }
                }
                else
                {
                    // A restart that cannot go on by itself is done: later calls follow the
                    // user's steps.
                    _restartWithNewControllerUrl = false;
                    autoLoginDone = true;
                }
            }

            return false;
        }
        private ILoginHandler GetHandler(LoginData loginData, LoginState newState)
        {
            switch (newState)
            {
                case LoginState.TrustCertificate:
                    return _loginHandlerFactory.CreateTrustCertificateLoginHandler(loginData);
                case LoginState.IdentityProvider:
                    return _loginHandlerFactory.CreateIdentityProviderLoginHandler(loginData);
                case LoginState.SelectedProvider:
                    return _loginHandlerFactory.CreateFromProvider(loginData);
                case LoginState.OnBoardingOtp:
                    // The OTP handler returns to the state that led to it, or to identity provider
                    // selection if none is recorded.
                    return _loginHandlerFactory.CreateOnBoardingOtpLoginHandler(loginData, _previousLoginState ?? LoginState.IdentityProvider);
                case LoginState.LoggingIn:
                    return null;
                default:
                    // ControllerUrl and every state not listed above go back to a controller URL
                    // handler, which gets no provided URL.
                    return _loginHandlerFactory.CreateControllerUrlLoginHandler(null, loginData);
            }
        }
    }
}
