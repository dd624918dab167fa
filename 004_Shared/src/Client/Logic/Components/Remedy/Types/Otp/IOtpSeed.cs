using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// What the controller sent when an OTP was initialized. Each kind of seed prepares the OTP
    /// prompt of a remedy, or the onboarding prompt of a login, in its own way.
    /// </summary>
    public interface IOtpSeed
    {
        /// <summary>
        /// Fills the remedy prompt from the seed and shows it through the handler.
        /// </summary>
        void InitializeAction(OtpAction action, OtpRemedyHandler handler);

        /// <summary>
        /// Adds the seed's data to the onboarding prompt before it is shown.
        /// </summary>
        void DefaultActionData(OnBoardingOtpAction action);
    }
}
