/*
 * Holds a user-entered reason text, fixed at construction.
 */
namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class ReasonInfo
    {
        public ReasonInfo(string reasonText)
        {
            UserEnteredReasonText = reasonText;
        }

        public string UserEnteredReasonText { get; private set; }
    }
}
