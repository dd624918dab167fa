/*
 * Extends the plain message action with a one-time-password seed: the constructor stores the
 * secret, barcode and otpauth URL, and CreateContract copies them, with the inherited message,
 * into an OTP information contract in place of the plain system information one.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OtpSeedInformationAction : SystemInformationAction
    {
        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl) : base(message)
        {
            this.Secret = secret;
            this.Barcode = barcode;
            this.OtpAuthUrl = otpAuthUrl;
        }
        public string Secret { get; private set; }
        public string Barcode { get; private set; }
        public string OtpAuthUrl { get; private set; }

        /// <summary>
        /// Only the outgoing contract changes here; the response is still handled by the inherited
        /// SubmitResponse, which reads nothing back.
        /// </summary>
        internal override LiveSystemInformationContract CreateContract()
        {
            Log.Debug("[Contract: otpInformation]");

            return new LiveOtpInformationContract()
            {
              Message = Message,
              Secret = Secret,
              Barcode = Barcode,
              OtpAuthUrl = OtpAuthUrl
            };
        }

    }
}
