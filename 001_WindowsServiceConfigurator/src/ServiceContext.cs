/*
 * Client side of the configurator's JSON-RPC link to the service: each public method names one
 * remote method and returns the reply deserialized into its contract type. Every call opens a
 * fresh connection from the factory, runs a single request and then disposes the worker, so no
 * connection state is kept between calls.
 */
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using System;

namespace WindowsServiceConfigurator
{
    internal class ServiceContext
    {
        private readonly ITextCommunicationFactory _configuratorCommunicationFactory;

        public ServiceContext(ITextCommunicationFactory configuratorCommunicationFactory)
        {
            _configuratorCommunicationFactory = configuratorCommunicationFactory;
        }

        public ConfigurationResponseContract SendConfiguration(ConfigurationContract contract)
        {
            return FetchContract<ConfigurationResponseContract>("send_config", contract);
        }

        public GenericContract RemoveConfig()
        {
            return FetchContract<GenericContract>("remove_config");
        }

        public GenericContract RequestReload()
        {
            return FetchContract<GenericContract>("request_reload");
        }

        public StoredConfigurationContract GetConfig()
        {
            return FetchContract<StoredConfigurationContract>("get_config");
        }

        public StatusContract FetchStatus()
        {
            return FetchContract<StatusContract>("get_status");
        }

        private T FetchContract<T>(string method, object contract = null)
        {
            try
            {
                Log.Info("Connecting to the headless service.");
                // The using block disposes the worker both on return and when an exception is
                // thrown.
                using (var jsonRpcWorker = new JsonRpcWorker(new NullJsonRpcService(), _configuratorCommunicationFactory.Create(), "contractFetcher", true))
                {
                    jsonRpcWorker.Start();
                    Log.Info("Connection succeeded. Sending " + method + " request.");
                    // Without a contract, the request goes through RequestWithObject with just the
                    // method name; set passes its ConfigurationContract as the argument.
                    T response = contract == null ? jsonRpcWorker.RequestWithObject<T>(method) : jsonRpcWorker.Request<T>(method, contract);
                    Log.Info("Response received.");
                    Log.Debug("Returned JSON '" + response.ToJson() + "'");
                    return response;
                }
            }
            catch (AggregateException e)
            {
                Log.Warn("Unexpected error: '" + e.Message + "'");
                // Unwrapping the first inner exception lets Main see the real exception type, such
                // as an access error, along with its message, instead of the aggregate wrapper.
                throw e.InnerException ?? e;
            }
        }
    }
}
