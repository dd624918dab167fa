/*
 * A push OTP seed holding the timeout and the send-password flag. InitializeAction copies both
 * onto the action and sets Push, so Process routes the action to HandlePushResult. It starts
 * background validation before showing the input, so the UI opens in the processing state.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class PushOtp : OtpSeedWithTimeout
    {
	    public bool SendPassword { get; }
	    public PushOtp(bool sendPassword, int timeout)
	    {
		    SendPassword = sendPassword;
		    Timeout = timeout;
	    }

	    public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
		{
			action.Timeout = Timeout;
			action.SendPassword = SendPassword;
			action.Push = true;
			action.Processing = true;
			handler.StartOtpTask(action);
			handler.RequestNewInput(action);
		}

		public override void DefaultActionData(OnBoardingOtpAction action)
		{
		}
    }
}
