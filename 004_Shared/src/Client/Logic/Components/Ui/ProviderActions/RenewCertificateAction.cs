/*
 * Prompts renewal of a named certificate: CreateContract sends the name and remaining time, and
 * when a response contract arrives SubmitResponse ignores its content and calls Submit.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCertificateAction : Action<LiveRenewCertificateActionContract>
    {
        public RenewCertificateAction(string name, int timeLeft)
        {
            Name = name;
            TimeLeft = timeLeft;
        }

        public string Name { get; }
        public int TimeLeft { get; }

        public override string ToString()
        {
            // Only the name is shown; TimeLeft is left out.
            return $"Name: {Name}";
        }

        protected override void SubmitResponse(LiveRenewCertificateActionContract contract)
        {            
            Log.Trace("[FeedTask: RenewCertificate]");

            // The response carries nothing this action keeps, so only the submit itself matters.
            Submit();
        }

        internal override LiveRenewCertificateActionContract CreateContract()
        {
            Log.Debug("[Contract: RenewCertificate]");

            return new LiveRenewCertificateActionContract(Name, TimeLeft);
        }

    }
}
