namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised when FIPS mode has been turned on.
    /// </summary>
    public delegate void FipsEnabledUpdated();
}
