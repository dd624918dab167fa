/*
 * Control channel action that holds a raw string. It reports the same SessionRemoved type as the
 * SessionRemoved class, so only the class, not Type, tells the two apart.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class SessionRemovedReason : IControlChannelAction
    {
        public SessionRemovedReason(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public override string ToString() => $"[SessionRemovedReason: Token '{Raw}']";
    }
}
