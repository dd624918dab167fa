using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Completes on-boarding with a one-time password (R8): the sign-in of R4 plus the code.
    /// </summary>
    [DataContract]
    public class OnBoardingOtpRequestContract : AuthenticationRequestContract
    {
        /// <summary>
        /// The code, "push", the password (when the seed asks for it) or the FIDO2 result.
        /// </summary>
        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        /// <summary>
        /// The RADIUS state, or null.
        /// </summary>
        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }
    }
}
