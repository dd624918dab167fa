namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// Information that is sent from Normal Client to be shown to the user with new layout
    /// </summary>
    public class OtpSeedInformation
    {
        /// <summary>
        /// This is set up either as an error or as a secret with barcode, never both.
        /// </summary>
        public OtpSeedInformation(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
        public OtpSeedInformation(string secret, string barcode)
        {
            Secret = secret;
            Barcode = barcode;
        }

        public string ErrorMessage { get; private set; }
        public string Secret { get; private set; }
        public string Barcode { get; private set; }
    }
}
