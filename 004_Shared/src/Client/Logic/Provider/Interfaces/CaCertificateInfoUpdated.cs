namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised after the controller CA certificate has been replaced or cleared.
    /// </summary>
    public delegate void CaCertificateInfoUpdated();
}
