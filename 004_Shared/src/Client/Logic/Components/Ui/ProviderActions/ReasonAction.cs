/*
 * Asks the user for a reason as a remedy step: CreateRemedyContract sends the message and
 * success-check flag, and the inherited CreateContract adds Changed and Processing. The answer
 * returns through SubmitResponse, which passes the contract's reason on to SubmitReason.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ReasonAction : RemedyAction<LiveReasonActionContract>
    {
        /// <summary>
        /// Kept on the action and shown in ToString, but the contract built below does not carry
        /// it.
        /// </summary>
        public string ClaimsSuffix { get; }
        public string Reason { get; set; }

        public ReasonAction(string claimsSuffix, string message) : base(message)
        {
            this.ClaimsSuffix = claimsSuffix;
        }

        public void SubmitReason(string reason)
        {
            // The reason is stored before Submit so it is already set when the submit runs; a null
            // reason is stored unchanged.
            this.Reason = reason;            
            this.Submit();
        }

        public override string ToString()
        {
            return $"ClaimsSuffix: {ClaimsSuffix}, Message: {Message}, Reason: {Reason}";
        }

        protected override void SubmitResponse(LiveReasonActionContract contract)
        {            
            Log.Trace("[FeedTask: reasonAction]");

            SubmitReason(contract.Reason);
        }

        protected override LiveReasonActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: reasonAction]");

            return new LiveReasonActionContract(this.Message, this.ShowSuccessfulCheck);
        }
    }
}
