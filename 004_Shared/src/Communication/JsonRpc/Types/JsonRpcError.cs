/*
 * Data contract for a JSON-RPC error reply, carrying the request id, version "2.0" and an error
 * object.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.JsonRpc.Types
{
    [DataContract]
    internal class JsonRpcError
    {
        [DataMember]
        public int id;

        [DataMember]
        public string jsonrpc = "2.0";

        [DataMember]
        public JsonRpcRequestError error;
    }
}
