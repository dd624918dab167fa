/*
 * Keeps the client's copy of the UI state. Each time the base sync RPC raises OnSave with a JSON
 * root, the root is converted to a LiveUiContract, stored in RootContract and pushed to
 * OnRootContractUpdated.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.SimpleSync;
using Shared.Utility.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Service.AppConnection
{
    public class ClientLiveRpc : SimpleSyncRpc
    {
        public delegate void OnRootContractUpdatedDelegate(LiveUiContract contract);
        public OnRootContractUpdatedDelegate OnRootContractUpdated;
        public LiveUiContract RootContract { get; private set; }

        public ClientLiveRpc()
        {
            // Starts with an empty contract, so RootContract has a value before the first save
            // arrives.
            this.RootContract = new LiveUiContract();
            this.OnSave += HandleOnSaveDelegate;
        }

        private void HandleOnSaveDelegate(JContainer root)
        {
            this.RootContract = Serializer.ToTypeFromObject<LiveUiContract>(root);

            this.OnRootContractUpdated(this.RootContract);
        }
    }
}
