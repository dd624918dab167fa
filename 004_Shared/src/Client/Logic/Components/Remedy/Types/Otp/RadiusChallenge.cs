/*
 * A RADIUS challenge seed holding the server's response message, the state to echo back, and a
 * timeout. InitializeAction puts the state and timeout on the action so HandleOtpResult can return
 * them, then requests input.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class RadiusChallenge : OtpSeedWithTimeout
    {
        private string ResponseMessage { get; }
        public string State { get; }
        public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";

		public RadiusChallenge(string responseMessage, string state, int timeout)
		{
			ResponseMessage = responseMessage;
			State = state;
			Timeout = timeout;
		}

		public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
		{
			action.RadiusState = State;
			action.Timeout = Timeout;
			handler.RequestNewInput(action);
		}

		public override void DefaultActionData(OnBoardingOtpAction action)
		{
		}

		/// <summary>
		/// Normalises line breaks to &lt;br/&gt;, with CRLF replaced first so "A\r\nB" gives
		/// "A&lt;br/&gt;B" rather than two breaks. A non-RADIUS seed or a null response message
		/// yields an empty string. message itself must not be null.
		/// </summary>
		public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
        {
            return message.Replace(RadiusMessagePlaceholder, (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
        }
	}
}
