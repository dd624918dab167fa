/*
 * Hosts the service side of the UI link. Each incoming text-message channel becomes a
 * LiveAppConnection, which is served on its own long-running thread. State updates from LiveLogic
 * are broadcast to every open connection through Save. At most one connection is marked main at a
 * time, and only when limited RPC is off. When the main connection closes, its slot is freed and,
 * if so configured, the service shuts down. The _connections list also serves as the lock that
 * guards both the list and the main-slot flag.
 */
using Shared.Base.Communication;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;
using System;
using System.Collections.Generic;
using Shared.Communication.SimpleSync;

namespace Shared.Client.Service.AppConnection
{
    public class LiveApp : ILiveApp, IDisposable
    {
        readonly LiveRpc _liveRpc;
        readonly LiveLogic _liveLogic;
        readonly bool _quitOnConnectionLost;
        readonly List<SimpleSyncConnection> _connections = new List<SimpleSyncConnection>();

        readonly bool _useLimitedRpc;
        /// <summary>
        /// True while no main connection is open; it is claimed and released only under the
        /// _connections lock.
        /// </summary>
        bool _mainConnectionAvailable = true;

        public LiveApp(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc = false)
        {
            _liveLogic = new LiveLogic(actionCenter, this, useLimitedRpc);
            _liveRpc = new LiveRpc(_liveLogic);
            _quitOnConnectionLost = quitOnConnectionLost;
            this._useLimitedRpc = useLimitedRpc;
        }

        /// <summary>
        /// Dispose(false) leaves open connections running; only true closes and forgets them.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            if (killConnections)
            {
                KillConnections();
            }
        }

        void KillConnections()
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }
                _connections.Clear();
            }
        }

        public void Dispose()
        {
            KillConnections();
        }

        public IDisposable StartServiceConnection(ITextMessageCommunication websocketServerConnection)
        {
            return this.StartServiceConnectionEx(this._liveRpc, websocketServerConnection);
        }
        public IDisposable StartServiceConnectionEx(LiveRpc rpc, ITextMessageCommunication websocketServerConnection)
        {
            bool isMain;
            lock (this._connections)
            {
                // Checking and claiming the main slot in one locked step keeps two connections
                // arriving together from both becoming main. With limited RPC, every connection is
                // non-main.
                isMain = !this._useLimitedRpc && this._mainConnectionAvailable;
                if (isMain)
                {
                    this._mainConnectionAvailable = false;
                }
            }
            Log.Debug($"New incoming connection is main? '{isMain}'");
            var liveConnection = new LiveAppConnection(rpc, websocketServerConnection, isMain);

            lock (_connections)
            {
                _connections.Add(liveConnection);
            }
            // Start blocks for the whole life of the connection, so it runs on its own thread, and
            // the cleanup below runs once the UI disconnects.
            LongThread.Run(() =>
                {
                    Log.Debug("UI connection has started");
                    liveConnection.Start();
                    Log.Info("UI connection has disconnected.");

                    lock (_connections)
                    {
                        _connections.Remove(liveConnection);
                        // Only the main connection frees the slot, letting the next incoming
                        // connection become main.
                        if (liveConnection.IsMainConnection)
                        {
                            Log.Debug("Removing main connection");
                            this._mainConnectionAvailable = true;
                            if (_quitOnConnectionLost)
                            {
                                Log.Info("Shutting down the service because the UI connection is lost.");
                                _liveLogic.Shutdown();
                            }
                        }
                    }
                },
                "Live App Connection");

            Log.Info("UI has connected to service.");
            
            return liveConnection;
        }

        public void Save(object data)
        {
            Log.Debug($"Sending {data}");

            // The lock is held while sending, so no connection is added or removed mid-broadcast.
            // With no open connections, the update is simply dropped.
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Save(data, "");
                }
            }
        }
    }
}
