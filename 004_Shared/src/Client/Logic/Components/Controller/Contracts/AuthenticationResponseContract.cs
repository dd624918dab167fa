using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The reply to a sign-in (R4, R8). Lists may be missing; ControllerCoreApi turns missing
    /// lists into empty ones.
    /// </summary>
    [DataContract]
    public class AuthenticationResponseContract
    {
        /// <summary>
        /// The claims token, a JWT.
        /// </summary>
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }

        [DataMember(Name = "onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }

        [DataMember(Name = "deviceScripts")]
        public List<DeviceScriptChecksumContract> DeviceScripts { get; set; }

        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; set; }

        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; }

        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }

        [DataMember(Name = "fipsEnabled")]
        public bool FipsEnabled { get; set; }

        /// <summary>
        /// 0 turns the inactivity sign-out off.
        /// </summary>
        [DataMember(Name = "inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }

        /// <summary>
        /// A new on-boarding cookie for this device, or null.
        /// </summary>
        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [DataMember(Name = "passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
