using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserApproval
{
    /// <summary>
    /// Asks the user for approval once per run of the client. A service has no user to ask, so it
    /// never shows the prompt.
    /// </summary>
    public class UserApprovalLogic
    {
        private readonly object _lock = new object();
        private readonly IActionCenterProvider _actionCenter;
        private readonly ISettingsManager _settingsManager;
        private bool _shown;

        public UserApprovalLogic(IActionCenterProvider actionCenter, ISettingsManager settingsManager)
        {
            _actionCenter = actionCenter;
            _settingsManager = settingsManager;
        }

        /// <summary>
        /// Called each time a UI reports ready. Only the first call shows the prompt; approving or
        /// cancelling it closes it, and it is not asked again while the client runs.
        /// </summary>
        public void ShowUserApprovalIfNeeded()
        {
            lock (_lock)
            {
                if (_shown || _settingsManager.IsService)
                {
                    return;
                }

                _shown = true;
            }

            Log.Info("Asking the user for approval.");
            var action = new UserApprovalAction();
            action.OnUserInput += () =>
            {
                Log.Info("User approval given.");
                _actionCenter.RemoveRequest(action);
            };
            action.OnCancel += () =>
            {
                Log.Info("User approval cancelled.");
                _actionCenter.RemoveRequest(action);
            };
            _actionCenter.RequestNewInput(action);
        }
    }
}
