using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The sign-in was accepted, but the controller requires this device to enrol a second factor
    /// first; OtpMessage is the controller's text for the enrolment.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }

        public OnBoardingOtpException()
            : base("On-boarding with a one-time password is required.")
        {
        }
    }
}
