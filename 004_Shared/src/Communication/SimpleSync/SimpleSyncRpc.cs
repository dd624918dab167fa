using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.SimpleSync.Contracts;
using Shared.Debug;

namespace Shared.Communication.SimpleSync
{
    /// <summary>
    /// Public method names map to JSON-RPC methods, with the dot written as an underscore.
    /// </summary>
    public class SimpleSyncRpc : IJsonRpcService
    {
        #region Delegates

        public delegate void OnSaveDelegate(JContainer contract);

        public delegate void OnEventDelegate();

        #endregion

        public OnSaveDelegate OnSave;
        public OnEventDelegate OnEvent;

        /// <summary>
        /// Json-rpc call to simplesync.save
        /// Requested by the server when a value is updated, added or removed.
        /// </summary>
        /// <param name="url"> example for configuration</param>
        /// <param name="data"> the whole object for that url</param>
        public void simplesync_save(string url, JContainer data, string type)
        {
            Log.Debug("simplesync_save");
            OnSave(data);
        }

        /// <summary>
        /// Json-rpc call to simplesync.event
        /// Requested by the server when a event is triggered.
        /// </summary>
        /// <param name="eventMessage">
        /// with the following information:
        /// url: example for configuration
        /// data: the whole object for that url
        /// type: "event"
        /// </param>
        [UsedImplicitly]
        public void simplesync_event(EventContract eventMessage)
        {
            Log.Debug("simplesync_event");
            OnEvent();
        }

        /// <summary>
        /// Requested by the server when an error occurs
        /// </summary>
        public void on_error(long code, string message)
        {
            Log.Error($"Returned generic error with code '{code}' and message '{message}'");
        }
    }
}
