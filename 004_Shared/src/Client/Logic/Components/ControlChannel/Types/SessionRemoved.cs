/*
 * Control channel action of type SessionRemoved that wraps a raw string without parsing it.
 * ToString labels that string as a token.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class SessionRemoved : IControlChannelAction
    {
        public SessionRemoved(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public override string ToString() => $"[SessionRemoved: Token '{Raw}']";
    }
}
