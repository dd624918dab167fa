/*
 * Exposes configuration as JSON-RPC methods whose names form the wire protocol. Reading, removing
 * and sending configuration all go through the shared parser. Removing, sending and request_reload
 * then reload through the config handler and call the subclass's Logout, so the next sign-in uses
 * the new settings. Subclasses supply Logout, status reporting and error handling.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Service
{
    public abstract class ConfiguratorJsonRpcService : IJsonRpcService
    {
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _configHandler;
        /// <summary>
        /// Handed to the parser when reading the stored configuration; subclasses may set it before
        /// get_config is called.
        /// </summary>
        protected bool IgnoreAuthenticationParameters = false;

        public ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }

        protected abstract void Logout();

        public StoredConfigurationContract get_config()
        {
            Debug.Log.Info("Recieved get config request");
            return _configureParser.GetConfig(IgnoreAuthenticationParameters);
        }

        public GenericContract remove_config()
        {
            Debug.Log.Info("Recieved request to remove config");
            var result = _configureParser.RemoveConfig();

            // The reload runs whatever the parser returned, so a failed removal still logs out the
            // current session.
            ReloadService();

            return result;
        }

        public ConfigurationResponseContract send_config(JContainer configurationObject)
        {
            Debug.Log.Info("Recieved requested configuration");
            var contract = Serializer.ToTypeFromObject<ConfigurationContract>(configurationObject);
            List<ParseResultContract> results = _configureParser.ParseConfigureParams(contract);

            ReloadService();

            // Success is true if at least one parse result succeeded, so a partly failed
            // configuration still reports success. The reload above runs even when every result
            // failed.
            return new ConfigurationResponseContract
            {
                Success = results.Any(result => result.Success),
                Results = results
            };
        }

        public GenericContract request_reload()
        {
            Debug.Log.Info("Received reload request");
            ReloadService();

            return new GenericContract {Success = true };
        }

        private void ReloadService()
        {
            // Reload comes before Logout, so the session is ended only after the new configuration
            // has been loaded.
            _configHandler.Reload();

            Logout();
        }

        public abstract StatusContract get_status();

        public abstract void on_error(long code, string message);
    }
}
