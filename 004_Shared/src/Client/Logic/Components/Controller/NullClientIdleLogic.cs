/*
 * IClientIdleLogic that does nothing: Process ignores the time, and OnTrigger is never raised
 * through Process.
 */
namespace Shared.Client.Logic.Components.Controller
{
    public class NullClientIdleLogic : IClientIdleLogic
    {
        public event TriggerDelegate OnTrigger;

        public void Process(Base.Types.Time currentTime)
        {
        }

        private void Dummy()
        {
            OnTrigger?.Invoke();
        }
    }
}
