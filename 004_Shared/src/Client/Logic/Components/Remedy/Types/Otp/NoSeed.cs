using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// Represents OTP, where no seed (secret) is sent
    /// </summary>
    public class NoSeed : IOtpSeed
    {
        /// <summary>
        /// No seed is sent, so the prompt is shown as it is for the user to type a code.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
