/*
 * Login step of type "onBoardingOtp" holding the OTP enrolment payload: message, secret, barcode
 * and OTP auth URL. It also carries the entered code, error texts and flags for push, FIDO2, the
 * FIDO2 registration flow and waiting on a push.
 */
using System.Runtime.Serialization;
using Shared.Client.Resources;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveOnBoardingOtpContract : LiveLoginContract
  {
    public override string Type
    {
      get { return "onBoardingOtp"; }
    }

    [DataMember(Name = "message")]
    public string Message { get; set; }

    [DataMember(Name = "secret")]
    public string Secret { get; set; }

    [DataMember(Name = "barcode")]
    public string Barcode { get; set; }

    [DataMember(Name = "otpAuthUrl")]
    public string OtpAuthUrl { get; set; }

    [DataMember(Name = "otp")]
    public string Otp { get; set; }

    [DataMember(Name = "pinErrorMessage")]
    public string PinErrorMessage { get; set; }

    [DataMember(Name = "extraMessage")]
    public string ExtraMessage { get; set; }

    [DataMember(Name = "push")]
    public bool Push { get; set; }

    [DataMember(Name = "fido2")]
    public bool FIDO2 { get; set; }

    [DataMember(Name = "isFIDO2RegistrationFlow")]
    public bool IsFIDO2RegistrationFlow { get; set; }

    [DataMember(Name = "waitingPush")]
    public bool WaitingPush { get; set; }

    /// <summary>
    /// Leaves every property null or false, for callers that fill them in afterwards.
    /// </summary>
    public LiveOnBoardingOtpContract()
    {
    }

    /// <summary>
    /// Sets only the four enrolment values; Otp, the error messages and every flag stay at their
    /// defaults.
    /// </summary>
    public LiveOnBoardingOtpContract(string message, string secret, string barcode, string otpAuthUrl)
    {
      Message = message;
      Secret = secret;
      Barcode = barcode;
      OtpAuthUrl = otpAuthUrl;
    }
  }
}
