using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Proof of holding an authentication certificate: Data (the current UTC time, ISO 8601)
    /// signed with the certificate's key (RSA, SHA-512).
    /// </summary>
    [DataContract]
    public class SignedData
    {
        [DataMember(Name = "data")]
        public string Data { get; set; }

        /// <summary>
        /// Base64.
        /// </summary>
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        /// <summary>
        /// The certificate as base64 DER.
        /// </summary>
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }
    }
}
