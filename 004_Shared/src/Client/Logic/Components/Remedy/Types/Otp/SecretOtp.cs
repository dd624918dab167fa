/*
 * An OTP seed carrying a secret, a barcode and an otpauth URL. InitializeAction asks the handler
 * to show this information before OTP entry. ToInfoAction builds that display action, and
 * DefaultActionData copies the same values into an onboarding action.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class SecretOtp : IOtpSeed
    {
        private readonly string _secret;
        private readonly string _barcode;
        private readonly string _otpAuthUrl;

        public SecretOtp(string secret, string barcode, string otpAuthUrl)
        {
            _secret = secret;
            _barcode = barcode;
            _otpAuthUrl = otpAuthUrl;
        }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            handler.RequestOtpSeedInformationAction(this, action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
            // The three values are copied only when a secret is present. Otherwise the onboarding
            // action keeps its own values.
            if (!string.IsNullOrEmpty(_secret))
            {
                action.Secret = _secret;
                action.Barcode = _barcode;
                action.OtpAuthUrl = _otpAuthUrl;
            }
        }

        internal OtpSeedInformationAction ToInfoAction(string message)
        {
            return new OtpSeedInformationAction(message, _secret, _barcode, _otpAuthUrl);
        }
    }
}
