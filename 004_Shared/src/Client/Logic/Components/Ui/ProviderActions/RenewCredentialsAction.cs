/*
 * Prompts renewal of credentials for a named entry: CreateContract sends the name and remaining
 * time, and the password in the response is routed through SubmitPassword, which stores it on the
 * action before submitting.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCredentialsAction : Action<LiveRenewCredentialsActionContract>
    {
        public RenewCredentialsAction(string name, int timeLeft)
        {
            Name = name;
            TimeLeft = timeLeft;
        }

        public string Name { get; }
        public int TimeLeft { get; }
        /// <summary>
        /// Set only by SubmitPassword and never placed in the outgoing contract.
        /// </summary>
        public string Password { get; private set; }

        public void SubmitPassword(string password)
        {
            // Stored before Submit so the password is already available when the submit runs.
            this.Password = password;
            this.Submit();
        }

        protected override void SubmitResponse(LiveRenewCredentialsActionContract contract)
        {            
            Log.Trace("[FeedTask: renewCredentialsAction]");

            SubmitPassword(contract.Password);
        }

        internal override LiveRenewCredentialsActionContract CreateContract()
        {
            Log.Debug("[Contract: renewCredentials]");

            return new LiveRenewCredentialsActionContract(Name, TimeLeft);
        }

    }
}
