namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// The connection state the logic reports to the UI, which receives the lower-case name.
    /// Idle covers signing in; Connecting, Connected, PartiallyConnected and Disconnected are the
    /// signed-in states, where Disconnected means no gateway is connected.
    /// </summary>
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        PartiallyConnected,
        Disconnected,
        Disconnecting
    }
}
