namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Raised by ControllerApi when a sign-in turned FIPS mode on or off.
    /// </summary>
    public delegate void FipsEnabledConfigUpdated(bool fipsEnabled);
}
