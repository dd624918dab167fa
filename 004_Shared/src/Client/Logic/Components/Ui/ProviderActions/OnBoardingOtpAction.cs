/*
 * Drives the onboarding one-time-code step. The contract carries the enrolment data (message,
 * secret, barcode, auth URL), the push and FIDO2 flags, and any pin error. A response stores the
 * entered code and submits with both goto flags from the contract. ServiceResponse is inherited
 * from the onboarding base, so it throws.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class OnBoardingOtpAction : OnboardingLoginAction<LiveOnBoardingOtpContract>
  {
    public string Message { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpAuthUrl { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    public bool IsFIDO2RegistrationFlow { get; set; }
    public bool WaitingPush { get; set; }
    public ErrorMessage PinErrorMessage { get; set; }
    public string ExtraMessage { get; set; }
    public string Otp { get; set; }

    protected override void SubmitResponse(LiveOnBoardingOtpContract contract)
    {
      Otp = contract.Otp;
      // Otp is set first, so the next contract echoes the entered code.
      SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
    }

    public override List<ErrorMessage> GetErrorMessages()
    {
      // Combines the inherited error with the pin-specific one.
      return ErrorMessage.CreateErrorMessagesList(ErrorMessage, PinErrorMessage);
    }

    protected override LiveOnBoardingOtpContract CreateLoginContract()
    {
      Debug.Log.Debug("[Contract: onBoardingOtpAction]");
      return new LiveOnBoardingOtpContract(Message, Secret, Barcode, OtpAuthUrl)
      {
        PinErrorMessage = ErrorMessage.HasError(PinErrorMessage) ? PinErrorMessage.Message : null,
        ExtraMessage = ExtraMessage,
        Otp = Otp,
        Push = Push,
        FIDO2 = FIDO2,
        IsFIDO2RegistrationFlow = IsFIDO2RegistrationFlow,
        WaitingPush = WaitingPush
      };
    }
  }
}
