/*
 * Base for OTP seeds that carry a timeout, which subclass constructors set and InitializeAction
 * copies onto the OtpAction.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public abstract class OtpSeedWithTimeout : IOtpSeed
    {
        public abstract void InitializeAction(OtpAction action, OtpRemedyHandler handler);
        public abstract void DefaultActionData(OnBoardingOtpAction action);
        public int Timeout { get; protected set; }
    }
}
