/*
 * Handles a one-time-code remedy step. The contract carries the message, an extra error, the push
 * and FIDO2 flags and ShowSuccessfulCheck. A response stores the pin and submits. StopTask marks
 * any attached push or FIDO2 task as canceled.
 */
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class OtpAction : RemedyAction<LiveOtpActionContract>
  {
    public RemedyProperties RemedyProperties { get; }
    public string RadiusState { get; set; }
    public int Timeout { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    public bool SendPassword { get; set; }
    public PushOtpTask PushTask { get; set; }
    public FIDO2OtpTask FIDO2Task { get; set; }
    public string ExtraErrorMessage { get; set; }
    public string Otp { get; private set; }

    public OtpAction(string message, RemedyProperties remedyProperties)
        : base(message)
    {
      RemedyProperties = remedyProperties;
    }

    public void SubmitPin(string pin)
    {
      // A null pin becomes an empty string, so Otp is non-null after any SubmitPin.
      Otp = pin ?? "";
      Submit();
    }

    public override string ToString()
    {
      return string.Format("Message: {0}, RemedyProperties: {1}, RadiusState: {2}, Otp: {3}",
          Message,
          RemedyProperties,
          RadiusState,
          Otp);
    }

    protected override void SubmitResponse(LiveOtpActionContract contract)
    {
      Debug.Log.Trace("[FeedTask: otpAction]");
      SubmitPin(contract.Pin);
    }

    protected override LiveOtpActionContract CreateRemedyContract()
    {
      Debug.Log.Debug("[Contract: otpAction]");
      // RadiusState, Timeout and SendPassword stay on the action and are not sent.
      return new LiveOtpActionContract(Message, ExtraErrorMessage, Push, FIDO2, ShowSuccessfulCheck);
    }

    public void StopTask()
    {
      // Each task is checked on its own, so both are flagged when both are set. Cancellation is
      // only signalled through the flag here, not waited for.
      if (PushTask != null)
      {
        PushTask.Canceled = true;
      }

      if (FIDO2Task != null)
      {
        FIDO2Task.Canceled = true;
      }
    }
  }
}
