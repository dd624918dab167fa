using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// Parameters of the control channel's "login" and "update-tokens" requests to a gateway. An
    /// update may leave any token null.
    /// </summary>
    [DataContract]
    public class AuthTokenContract
    {
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }

        [DataMember(Name = "untrustedClaimsToken")]
        public string UntrustedClaimsToken { get; set; }

        [DataMember(Name = "entitlementToken")]
        public string EntitlementToken { get; set; }

        /// <summary>
        /// The control-channel API version of the site.
        /// </summary>
        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
