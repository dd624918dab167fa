namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Raised with a control-channel message from a site's gateway; message is the parsed JSON.
    /// </summary>
    public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
}
