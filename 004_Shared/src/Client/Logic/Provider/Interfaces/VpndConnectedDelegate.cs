namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised with the name of a site whose tunnel has come up.
    /// </summary>
    public delegate void VpndConnectedDelegate(string siteId);
}
