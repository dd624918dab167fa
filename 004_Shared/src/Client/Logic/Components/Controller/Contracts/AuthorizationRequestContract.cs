using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Asks for entitlement tokens (R5) with the device claims.
    /// </summary>
    [DataContract]
    public class AuthorizationRequestContract
    {
        /// <summary>
        /// The device claims as an unsigned JWT (TokenParser.CreateUntrustedClaimsToken), or null.
        /// </summary>
        [DataMember(Name = "untrustedClaimsToken")]
        public string UntrustedClaimsToken { get; set; }
    }
}
