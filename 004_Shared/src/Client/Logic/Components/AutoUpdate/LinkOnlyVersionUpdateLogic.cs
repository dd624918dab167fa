/*
 * Update strategy that never downloads or installs anything. TriggerVersionUpdate posts a ShowLink
 * action carrying the URL to the action center and marks an update as pending. Cancelling the
 * action removes it. ConfirmVersionUpdate posts the same link again, StartUpdating always reports
 * false, and CheckPostUpgrade does nothing.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class LinkOnlyVersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly IActionCenterProvider _actionCenter;
        private bool _pendingUpdate;
        private string _url;

        public LinkOnlyVersionUpdateLogic(IActionCenterProvider actionCenter)
        {
            _actionCenter = actionCenter;
        }

        public bool TriggerVersionUpdate(string url)
        {
            _url = url;
            // Nothing in this class clears the pending flag once it is set.
            _pendingUpdate = true;

            var action = new NewClientUpdateAction()
            {
                UpdateState = NewClientUpdateState.ShowLink,
                UpdateLink = url
            };
            action.OnCancel += () =>
            {
                _actionCenter.RemoveRequest(action);
            };
            _actionCenter.RequestNewInput(action);
            _actionCenter.HasPendingVersionUpdate = _pendingUpdate;
            return true;
        }

        public bool HasPendingVersionUpdate()
        {
            return _pendingUpdate;
        }

        public void ConfirmVersionUpdate()
        {
            // Reuses the URL from the last TriggerVersionUpdate call. Without an earlier trigger,
            // a null link is posted.
            TriggerVersionUpdate(_url);
        }

        public bool StartUpdating()
        {
            return false;
        }

        public void CheckPostUpgrade()
        {
        }
    }
}
