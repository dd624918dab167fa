/*
 * An immutable value describing one OTP validation request; only Otp can be changed after
 * construction. Push and FIDO2 choose the validation mode. Callers in this code pass the typed
 * code with RADIUS state, or the literal "push" with no state. The debugger display and ToString
 * leave out Otp.
 */
using System.Diagnostics;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    [DebuggerDisplay("[RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}']")]
    public struct OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; }
        public string Otp { get; set; }
        public string State { get; }
        public int Timeout { get; }
        public bool Push { get; }
        public bool FIDO2 { get; }
        public bool SendPassword { get; }

        /// <summary>
        /// Arguments follow the property order, so the three trailing bools are push, fido2 and
        /// sendPassword.
        /// </summary>
        public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, int timeout, bool push, bool fido2, bool sendPassword)
        {
            RemedyProperties = remedyProperties;
            Otp = otp;
            State = state;
            Timeout = timeout;
            Push = push;
            FIDO2 = fido2;
            SendPassword = sendPassword;
        }

        public override string ToString()
        {
            return string.Format("RemedyProperties: '{0}', State: '{1}', Timeout: '{2}'", RemedyProperties, State, Timeout);
        }
    }
}
