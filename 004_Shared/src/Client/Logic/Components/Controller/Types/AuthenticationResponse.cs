using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A successful sign-in (R4, R8). ClaimsToken, OnDemandClaims and DeviceScriptChecksums are
    /// never null; OnBoardingCookie and PasswordWarning are null when the controller sent none.
    /// </summary>
    public class AuthenticationResponse
    {
        public ClaimsToken ClaimsToken { get; set; }
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }
        public List<string> DnsServers { get; set; }
        public List<string> DnsSearchDomains { get; set; }
        public bool BlockLocalDnsRequests { get; set; }
        public bool FipsEnabled { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
        public string OnBoardingCookie { get; set; }
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
