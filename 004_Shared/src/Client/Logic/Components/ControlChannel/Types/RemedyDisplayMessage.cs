/*
 * Remedy action that carries a message to be shown, tagged with an action identifier, and reports
 * the DisplayMessage type.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyDisplayMessage : IRemedyControlChannelAction
    {
        public RemedyDisplayMessage(string message, string actionIdentifier)
        {
            ActionIdentifier = actionIdentifier;
            Message = message;
        }

        public string Message { get; set; }
        public string ActionIdentifier { get; set; }

        public ControlChannelType Type => ControlChannelType.DisplayMessage;

        /// <summary>
        /// Shows only the message, without the action identifier.
        /// </summary>
        public override string ToString()
            => $"[RemedyDisplayMessage: Message '{Message}']";
    }
}
