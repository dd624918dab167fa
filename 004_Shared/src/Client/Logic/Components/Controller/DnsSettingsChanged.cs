namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Raised by ControllerApi when a sign-in brought other DNS settings.
    /// </summary>
    public delegate void DnsSettingsChanged();
}
