namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Tells when a control channel closes and why.
    /// </summary>
    public interface IControlChannelEvents
    {
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
