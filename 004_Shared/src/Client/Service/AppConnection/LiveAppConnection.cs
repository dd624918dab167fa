/*
 * A SimpleSyncConnection that also exposes, as IsMainConnection, the main-connection flag it was
 * built with, so LiveApp can free the main slot on disconnect.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Communication.SimpleSync;

namespace Shared.Client.Service.AppConnection
{
    public class LiveAppConnection : SimpleSyncConnection
    {
        public bool IsMainConnection { get; private set; }

        public LiveAppConnection(
            SimpleSyncRpc rpc, ITextMessageCommunication communication, bool isMainConnection)
            : base(rpc, communication, isMainConnection)
        {
            this.IsMainConnection = isMainConnection;
        }
    }
}
