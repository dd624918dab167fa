/*
 * Exposes the service's UI commands as RPC methods on the SimpleSyncRpc base, whose lower-case
 * method names match the names the client sends, such as ready, getStatus and setTaskResult. Each
 * handler logs the call and forwards it to LiveLogic while locking the LiveLogic instance, so
 * commands from several connections run one at a time. Handlers that change the process or session
 * carry AllowOnlyOnMainConnection(true).
 */
using System;

using Shared.Client.Service.AppConnection.Contracts.Incoming;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Base.Network;

namespace Shared.Client.Service.AppConnection
{   
    public class LiveRpc : SimpleSyncRpc
    {
        readonly LiveLogic _logic;

        public LiveRpc(LiveLogic logic)
        {
            _logic = logic;
        }
        
        public void ready()
        {
            Log.Debug("received ready");
            lock (_logic)
            {
                _logic.Ready();
            }
        }

        /// <summary>
        /// Returns the same snapshot that LiveLogic broadcasts on changes. It takes this lock first
        /// and then LiveLogic's own _lock.
        /// </summary>
        public object getStatus()
        {
            Log.Debug("received getStatus");
            lock (_logic)
            {
                return _logic.GetStatus();
            }
        }

        public void cancelTask(string id)
        {
            Log.Debug($"received cancelTask with id '{id}'");
            lock (_logic)
            {
                _logic.CancelTask(id);
            }
        }

        /// <summary>
        /// An unknown id throws from LiveLogic back to the caller; a payload that fails to convert
        /// is only logged there.
        /// </summary>
        public void setTaskResult(string id, JContainer result)
        { 
            Log.Debug($"received setTaskResult with id '{id}'");
            lock (_logic)
            {
                _logic.FeedTask(id, result);
            }
        }

        /// <summary>
        /// The reason arrives untyped, and anything other than a string becomes null.
        /// ClientLiveSender's logout sends null, so it logs out without a message.
        /// </summary>
        public void logout(object reason)
        {
            var input = reason as string;
            Log.Debug("received logout");
            lock (_logic)
            {
                _logic.Logout(input);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void kamikaze()
        {
            Log.Debug("received kamikaze");
            lock (_logic)
            {
                _logic.Kamikaze();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void shutdown()
        {
            Log.Info("Quit request received from UI.");
            lock (_logic)
            {
                _logic.Shutdown();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void disconnectSession()
        {
            Log.Debug("received disconnectSession");
            lock (_logic)
            {
                _logic.DisconnectSession();
            }
        }

        public void setAutoStart(bool autostart)
        {
            Log.Debug("autostart");
            lock(_logic)
            {
                _logic.SetAutoStart(autostart);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void wipeData()
        {
            Log.Debug("received wipeData");
            lock(_logic)
            {
                _logic.WipeData();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void reinitializeConnections()
        {
            Log.Debug("Reinitialize connection");
            lock(_logic)
            {
                _logic.ReinitializeConnections();
            }
        }

        /// <summary>
        /// Unlike the other handlers, it takes no lock and changes the global log level. Names are
        /// matched ignoring case, and an unknown name leaves the level unchanged.
        /// </summary>
        public void setLogLevel(string logLevel)
        {
            Log.Debug("loglevel: '" + logLevel + "'");
            LogLevel level;
            if (Enum.TryParse(logLevel, true, out level))
            {
                Log.Level = level;
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void setEncodedMimeUrl(string url)
        {
            Log.Debug("received encoded mime url: '" + url + "'");
            lock (this._logic)
            {
                this._logic.SetEncodedMimeUrl(url);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void setLocale(string locale)
        {
            Log.Debug("received locale: '" + locale + "'");
            lock (this._logic)
            {
                this._logic.SetLocale(locale);
            }
        }

        public void confirmVersionUpdate()
        {
            Log.Debug("confirmVersionUpdate");
            lock (this._logic)
            {
                this._logic.ConfirmVersionUpdate();
            }
        }
    }
}
