using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// The body of a 412 to a sign-in: the device is not on-boarded. With OtpRequired the user
    /// on-boards with a one-time password (R7, R8); otherwise on-boarding failed.
    /// </summary>
    [DataContract]
    public class OnBoardingRestErrorContract
    {
        [DataMember(Name = "otpRequired")]
        public bool OtpRequired { get; set; }

        [DataMember(Name = "otpMessage")]
        public string OtpMessage { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
