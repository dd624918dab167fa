/*
 * Requests plain user approval: the contract carries no data of its own, and any response contract
 * leads straight to Submit.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class UserApprovalAction : Action<LiveUserApprovalContract>
    {
        protected override void SubmitResponse(LiveUserApprovalContract contract)
        {        
            Log.Trace("[FeedTask: userApproval]");

            Submit();
        }

        internal override LiveUserApprovalContract CreateContract()
        {
            Log.Debug("[Contract: userApproval]");

            // No fields are set, so the contract's type is the only information it conveys.
            return new LiveUserApprovalContract();
        }
    }
}
