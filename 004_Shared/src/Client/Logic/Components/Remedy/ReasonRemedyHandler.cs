/*
 * Collects a user-entered reason for a remedy and records it as a claim. Consume shows a
 * ReasonAction that carries the remedy's claim suffix. Process keeps asking until the reason is
 * non-empty, then passes the suffix and text to the untrusted-claims handler and shows success.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.DeviceClaims;

namespace Shared.Client.Logic.Components.Remedy
{
    public class ReasonRemedyHandler : ActionLifeCycleHandler
    {
        private readonly IUntrustedClaimsHandler _claimsHandler;
        public ReasonRemedyHandler(ActionLifeCycleLogic logic, IUntrustedClaimsHandler claimsHandler) : base(logic)
        {
            _claimsHandler = claimsHandler;
        }

        public override void Consume(Interfaces.IConsumable consumable)
        {
            var remedyReason = consumable as ControlChannel.Types.RemedyReason;
            if (remedyReason != null)
            {
                var reasonAction = new ReasonAction(remedyReason.RemedyProperties.ClaimSuffix, remedyReason.Message);
                RequestAction(reasonAction, remedyReason.ActionIdentifier);
            }

        }

        public override void Process(IRemedyAction action)
        {
            var reasonAction = action as ReasonAction;
            if (reasonAction != null)
            {
                // Both null and empty reasons count as missing and just show the input again.
                if (string.IsNullOrEmpty(reasonAction.Reason))
                {
                    Logic.RequestNewInput(reasonAction);
                }
                else
                {
                    // The claim is added before the success feedback. The suffix comes from the
                    // remedy properties given to Consume.
                    _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
                    ShowSuccessfulFeedback(action);
                }
            }
        }
    }
}
