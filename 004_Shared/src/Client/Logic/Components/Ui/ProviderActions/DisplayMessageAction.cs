using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Shows a message sent by a gateway; the user only acknowledges it.
    /// </summary>
    public class DisplayMessageAction : RemedyAction<LiveDisplayMessageActionContract>
    {
        public DisplayMessageAction(string message) : base(message)
        {
        }

        public override string ToString()
        {
            return $"Message: {Message}";
        }

        /// <summary>
        /// The reply carries no data, so any reply acknowledges the message.
        /// </summary>
        protected override void SubmitResponse(LiveDisplayMessageActionContract contract)
        {
            Log.Trace("[FeedTask: displayMessageAction]");

            Submit();
        }

        protected override LiveDisplayMessageActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: displayMessageAction]");

            return new LiveDisplayMessageActionContract(Message)
            {
                ShowSuccessfulCheck = ShowSuccessfulCheck
            };
        }
    }
}
