using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Watches for inactivity; OnTrigger asks for the sign-out.
    /// </summary>
    public interface IClientIdleLogic
    {
        event TriggerDelegate OnTrigger;

        /// <summary>
        /// Called on every pass of the logic loop.
        /// </summary>
        void Process(Time currentTime);
    }
}
