using System.Runtime.Serialization;

namespace Shared.Communication.JsonRpc.Types
{
    /// <summary>
    /// The error object of an error reply.
    /// </summary>
    [DataContract]
    public class JsonRpcRequestError
    {
        [DataMember]
        public long code;

        [DataMember]
        public string message;
    }
}
