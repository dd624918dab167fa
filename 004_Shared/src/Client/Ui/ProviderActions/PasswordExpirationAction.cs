using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service.Live.Contracts;
using Shared.Debug;

namespace Shared.Client.Ui.ProviderActions
{
    /// <summary>
    /// Tells the user when the password expires; it is informational and any reply closes it.
    /// </summary>
    public class PasswordExpirationAction : RemedyAction<LivePasswordExpirationActionContract>
    {
        /// <summary>
        /// The expiry exactly as the controller sent it.
        /// </summary>
        public string Expires { get; }

        public PasswordExpirationAction(string message, string expires) : base(message)
        {
            Expires = expires;
        }

        public override string ToString()
        {
            return $"Message: {Message}, Expires: {Expires}";
        }

        protected override void SubmitResponse(LivePasswordExpirationActionContract contract)
        {
            Log.Trace("[FeedTask: passwordExpirationAction]");

            Submit();
        }

        protected override LivePasswordExpirationActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: passwordExpirationAction]");

            return new LivePasswordExpirationActionContract(Message, Expires)
            {
                ShowSuccessfulCheck = ShowSuccessfulCheck
            };
        }
    }
}
