/*
 * Sends SimpleSync save requests over a JSON-RPC worker built from the given service and text
 * message channel. Start blocks on the worker, and Dispose disposes it.
 */
using System;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc.Interfaces;
using Shared.Communication.SimpleSync.Contracts;
using Shared.Debug;

namespace Shared.Communication.SimpleSync
{
    public class SimpleSyncConnection : IDisposable
    {
        private readonly IRpcCommunication _rpc;

        public SimpleSyncConnection(IJsonRpcService rpcService, ITextMessageCommunication communication, bool isMainConnection)
        {
            _rpc = new JsonRpcWorker(rpcService, communication, "SimpleSync", isMainConnection);
        }

        public void Start()
        {
            _rpc.StartBlocking();
        }

        public void Save(object root, string url)
        {
            var contract = new SaveContract
            {
                Data = root,
                Url = url
            };

            try
            {
                // The request goes out with no Domain set, so "domain" is absent. An IOException
                // is only logged, while other exceptions reach the caller.
                _rpc.RequestWithObject<object>("simplesync.save", contract);
            }
            catch (IOException e)
            {
                Log.Error($"SimpleSync.save failed. Reason: {e.Message}");
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            _rpc.Dispose();
        }

        #endregion
    }
}
