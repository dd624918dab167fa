namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised with the name of a site whose tunnel was lost.
    /// </summary>
    public delegate void VpndDisconnectedDelegate(string siteId);
}
