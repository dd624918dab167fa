/*
 * An OTP seed for a FIDO2 challenge, carrying the challenge string and whether this is a
 * registration flow. InitializeAction flags the action as FIDO2 and processing, starts the
 * handler's FIDO2 task, and then shows the waiting input. It sets no onboarding defaults.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class FIDO2Otp : IOtpSeed
    {
        public string Challenge { get; private set; }
        public bool IsRegistrationFlow { get; private set; }

        public FIDO2Otp(string challenge, bool isRegistrationFlow)
        {
            Challenge = challenge;
            IsRegistrationFlow = isRegistrationFlow;
        }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.FIDO2 = true;
            action.Processing = true;
            handler.StartFIDO2OtpTask(action, this);
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
