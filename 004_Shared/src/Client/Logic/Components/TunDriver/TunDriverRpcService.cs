/*
 * Defines the JSON-RPC methods that the TUN driver calls. Methods that take data forward their
 * arguments to the matching public delegate field and do nothing if no handler is assigned.
 * Tunnel-up, rules, state, routes and server statistics notifications are accepted and ignored.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverRpcService : IJsonRpcService
    {
        public delegate void OnErrorDelegate(TunDriverError code, string message);

        public delegate void OnStatusDelegate(string id, JObject sites, string tunIp4, string tunIp6);

        public delegate void OnLogDelegate(string logMessage);

        public delegate void OnSendToDelegate(string id, string siteId, object message);

        public delegate void OnSendToErrorDelegate(string id, string siteId);
        public delegate void OnHelloDelegate();

        /// <summary>
        /// These are plain delegate fields, not events, so assigning with = replaces any handler
        /// already attached.
        /// </summary>
        public OnErrorDelegate OnError;
        public OnStatusDelegate OnStatus;
        public OnLogDelegate OnLog;
        public OnSendToDelegate OnSendTo;
        public OnSendToErrorDelegate OnSendToError;
        public OnHelloDelegate OnHello;

        public void on_tunnelup(string siteName) {
        }

        public void on_log(string logMessage) {
            OnLog?.Invoke(logMessage);
        }

        /// <summary>
        /// This is the only method with the kebab-case attribute. The sites argument stays a raw
        /// JObject for the handler to interpret.
        /// </summary>
        [JsonCase(JsonCase.CaseType.KebabCase)]
        public void on_status(string id, JObject sites, string tunIp4, string tunIp6) {
            OnStatus?.Invoke(id, sites, tunIp4, tunIp6);
        }

        public void on_error(long code, string message) {
            Log.Debug($"Error {code}");
            // The long code is cast directly to TunDriverError, so a value the enum does not name
            // passes through as an unnamed number.
            OnError?.Invoke((TunDriverError) code, message);
        }

        public void on_hello() {
            OnHello?.Invoke();
        }

        public void on_send_to(string id, string site_id, object message) {
            OnSendTo?.Invoke(id, site_id, message);
        }

        public void on_send_to_error(string id, string site_id) {
            OnSendToError?.Invoke(id, site_id);
        }

        /// <summary>
        /// These notifications are accepted so that calls to them resolve, but they carry no data
        /// and do nothing.
        /// </summary>
        public void on_got_rules() {
        }

        public void on_got_state() {
        }

        public void on_got_routes() {
        }

        public void on_server_stats() {
        }
    }
}
