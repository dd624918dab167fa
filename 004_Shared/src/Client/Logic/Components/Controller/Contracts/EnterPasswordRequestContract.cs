using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answers a gateway's password demand (R14) with one of password, samlToken or signedData.
    /// </summary>
    [DataContract]
    public class EnterPasswordRequestContract
    {
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "samlToken")]
        public string SamlToken { get; set; }

        [DataMember(Name = "signedData")]
        public SignedData SignedData { get; set; }
    }
}
