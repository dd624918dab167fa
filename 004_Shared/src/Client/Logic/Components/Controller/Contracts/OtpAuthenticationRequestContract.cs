/*
 * Holds the one-time password answer that ControllerCoreApi.GetOtpAuthenticationClaimsToken posts,
 * with the caller's claims token, to /api/authentication/otp.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answers a gateway's OTP demand (R12); the new claims token carries the claim suffix.
    /// </summary>
    [DataContract]
    public class OtpAuthenticationRequestContract
    {
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        /// <summary>
        /// Guid.Empty when the request info has no remedy properties.
        /// </summary>
        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }

        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        /// <summary>
        /// Seconds; ControllerCoreApi also passes this value as extra wait time for the
        /// controller's reply.
        /// </summary>
        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }

        [DataMember(Name = "push")]
        public bool Push { get; set; }

        [DataMember(Name = "fido2")]
        public bool Fido2 { get; set; }
    }
}
