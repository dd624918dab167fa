/*
 * Answers login service RPC requests: each public snake_case method logs the call, delegates to
 * PlapLoginHandler or the session consumer, and wraps the outcome in a contract whose Status
 * carries an enum name or whose Success carries a flag. Login runs as a sequence:
 * request_initialize resets the handler and may answer Initializing, check_initialize reports when
 * an action can take credentials, request_login hands them over, and get_login_status reports the
 * outcome. The only state kept here is the domain from the last login request and the cached LDAP
 * check task, both read by check_ldap_connection.
 */
using System.Threading.Tasks;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Contracts;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;

namespace Torlavio.Stratus.WindowsClient.Plap.RpcService
{
    internal class PlapJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly PlapLoginHandler _plapLoginHandler;
        private readonly ConfigureParser _configureParser;
        private readonly IPlapSessionConsumer _plapSessionConsumer;
        private Task<bool> _checkLdapTask;
        private string _domain;

        public PlapJsonRpcService(PlapLoginHandler plapLoginHandler, ConfigureParser configureParser, IPlapSessionConsumer plapSessionConsumer)
            : base(configureParser, plapLoginHandler)
        {
            _plapLoginHandler = plapLoginHandler;
            _configureParser = configureParser;
            _plapSessionConsumer = plapSessionConsumer;
            IgnoreAuthenticationParameters = true;
        }

        public GenericContract check_config()
        {
            Log.Info("Received request to check config");
            // Both the controller URL and the provider must be configured; either one missing
            // gives Success false.
            var success = _configureParser.GetControllerUrlResponse().Configured &&
                          _configureParser.GetProviderResponse().Configured;

            return new GenericContract
            {
                Success = success
            };
        }

        public StatusContract request_initialize(string username, string domain)
        {
            Log.Info("Received request to initialize");
            // Clearing the domain means an LDAP check started before the next request_login
            // queries a null domain.
            _domain = null;
            // Status is the InitializeStatusCode name, e.g. "AlreadyLoggedIn" when the consumer's
            // user matches and the service is logged in.
            return new StatusContract
            {
                Status = _plapLoginHandler.Initialize(username, domain, _plapSessionConsumer.PlapUser, _plapSessionConsumer.UserPlapSessionIsActive).ToString(),
            };
        }

        public StatusContract check_initialize(string username, string domain)
        {
            // The username and domain arguments are not used; the answer comes only from the
            // handler's current state.
            Log.Info("Received request to check if service is initialized");
            return new StatusContract
            {
                Status = _plapLoginHandler.IsInitialized().ToString(),
            };
        }

        public GenericContract request_login(string username, string domain, string password)
        {
            Log.Info($"Recieved login request for '{username}'");

            var contract = new GenericContract
            {
                Success = false
            };

            // The domain is recorded before the active-session check, so even a skipped request
            // sets the domain that check_ldap_connection uses.
            _domain = domain;
            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return contract;
            }

            // The consumer learns the user before the login starts.
            _plapSessionConsumer.LoggedInPlapUser(username, domain);
            // Success only means the credentials were taken for submission; the outcome is read
            // later through get_login_status.
            contract.Success = _plapLoginHandler.Login(new Credentials(username, password));
            return contract;
        }

        public GenericContract request_onboarding(string pin)
        {
            return new GenericContract
            {
                Success = _plapLoginHandler.Onboard(pin)
            };

        }

        public LoginContract get_login_status()
        {
            Log.Info("Received request to get login status");
            return _plapLoginHandler.GetPlapLoginContract();
        }

        public GenericContract check_ldap_connection(bool forceKill)
        {
            Log.Info($"Recieved request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");

            if (forceKill)
            {
                Log.Info("Stop any ongoing LDAP check");
                // A running task cannot be disposed, so the previous check is dropped and disposed
                // once it has finished.
                _checkLdapTask?.ContinueWith(task => task.Dispose());
                _checkLdapTask = null;
            }
            
            // A new check starts when none exists or the last one finished with false; a running
            // check or one that returned true is reused, so a true result sticks until forceKill.
            if (_checkLdapTask == null || (_checkLdapTask.IsCompleted && !_checkLdapTask.Result))
            {
                Log.Info("Start a new LDAP check");
                _checkLdapTask = Task.Factory.StartNew(() => Windows.Shared.Ldap.Queries.IsConnected(_domain));
            }

            // True only once the task has finished with true; the call that starts a check
            // normally answers false, and the caller asks again.
            return new GenericContract
            {
                Success = _checkLdapTask.IsCompleted && _checkLdapTask.Result
            };
        }

        public override StatusContract get_status()
        {
            Log.Info("Received request to get status");
            // Errors is the handler's last recorded error, empty when there is none.
            return new StatusContract
            {
                Status = _plapLoginHandler.PlapStatus,
                Errors = _plapLoginHandler.LastErrors
            };
        }

        public GenericContract request_logout()
        {
            Log.Info("Received request to logout");
            var contract = new GenericContract
            {
                Success = false
            };
            // An active session makes the request return Success false with no logout.
            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return contract;
            }
            // The consumer is cleared before the handler logs out; Success is false if the service
            // was already disconnected.
            _plapSessionConsumer.LoggedOutPlapUser();
            contract.Success =_plapLoginHandler.RequestLogout();
            return contract;
        }

        protected override void Logout()
        {
            _plapLoginHandler.RequestLogout();
        }

        public override void on_error(long code, string message)
        {
            // Only the message is logged; the code is dropped and no state changes.
            Log.Error("Received unhandled error. " + message);
        }


    }
}
