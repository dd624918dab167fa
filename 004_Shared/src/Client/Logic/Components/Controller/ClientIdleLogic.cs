/*
 * Raises OnTrigger once the system has been idle for at least the controller's inactivity timeout.
 * Process is called with the current time and reads the idle time only after _idleTimeout reports
 * a timeout. A non-positive InactivityTimeoutMinutes turns the check off entirely.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    public class ClientIdleLogic : IClientIdleLogic
    {
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly Base.Types.Timeout _idleTimeout = new Base.Types.Timeout(5, Base.Types.Timeout.Behavior.Normal);
        private bool _triggerSent;

        public event TriggerDelegate OnTrigger;

        public ClientIdleLogic(ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public void Process(Base.Types.Time currentTime)
        {
            if (_controllerApi.InactivityTimeoutMinutes <= 0 || !_idleTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            var currentIdleTime = _systemInformationProvider.SystemIdleTime;
            // Minutes times 60 gives seconds, so 10 minutes becomes 600, which is compared against
            // SystemIdleTime.
            var targetIdleTime = _controllerApi.InactivityTimeoutMinutes * 60;
            if (currentIdleTime < targetIdleTime || _triggerSent)
            {
                return;
            }

            // Nothing resets this flag, so each instance triggers at most once.
            _triggerSent = true;
            OnTrigger?.Invoke();
        }
    }
}
