namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Raised by IClientIdleLogic when the user has been idle too long.
    /// </summary>
    public delegate void TriggerDelegate();
}
