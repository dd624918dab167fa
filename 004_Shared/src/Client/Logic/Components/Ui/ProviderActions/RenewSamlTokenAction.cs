/*
 * Prompts renewal of a named SAML token, in the same shape as the certificate renewal:
 * CreateContract sends the name and remaining time, and SubmitResponse acknowledges any response
 * contract by calling Submit without reading it.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewSamlTokenAction : Action<LiveRenewSamlActionContract>
    {
        public RenewSamlTokenAction(string name, int timeLeft)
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

        protected override void SubmitResponse(LiveRenewSamlActionContract contract)
        {            
            Log.Trace("[FeedTask: renewSamlTokenAction]");

            // No response field is read; receiving the contract is enough to submit.
            Submit();
        }

        internal override LiveRenewSamlActionContract CreateContract()
        {
            Log.Debug("[Contract: renewSaml]");

            return new LiveRenewSamlActionContract(Name, TimeLeft);            
        }

    }
}
