/*
 * Base for remedy actions: it holds the message and status flags, and its CreateContract asks the
 * subclass for a contract through CreateRemedyContract, then writes Changed and Processing onto
 * it.
 */
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class RemedyAction<TContract> : Action<TContract>, IRemedyAction
        where TContract : LiveRemedyActionContract
    {
        public string Message { get; set; }
        public bool Changed { get; set; }
        public bool Processing { get; set; }
        public bool ShowSuccessfulCheck { get; set; }

        protected RemedyAction() : this(null)
        {
        }

        protected RemedyAction(string message)
        {
            this.Message = message;
        }

        internal override TContract CreateContract()
        {
            var contract = CreateRemedyContract();

            // Copied after the subclass builds the contract, so these values replace anything the
            // subclass set; ShowSuccessfulCheck is not copied and must be passed by the subclass,
            // as ReasonAction does.
            contract.Changed = Changed;
            contract.Processing = Processing;

            return contract;
        }

        protected abstract TContract CreateRemedyContract();
    }
}
