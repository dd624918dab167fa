using Shared.Client.Logic.Components.TunDriver.Contracts;

namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Carries the control-channel messages of every site through the tunnel service. The error
    /// event means the site's control channel is lost.
    /// </summary>
    public interface ITunDriverControlChannelCommunication
    {
        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// Throws IOException when the message cannot be handed to the tunnel service; the site
        /// then gets the error event too.
        /// </summary>
        void SendControlChannelMessage(TunDriverControlChannelMessageContract message);
    }
}
