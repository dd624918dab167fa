/*
 * Update strategy that does nothing: every query returns false and every command is empty, so an
 * update is never triggered, pending, or started.
 */
namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class NullVersionUpdateLogic: IVersionUpdateLogic
    {
        public bool TriggerVersionUpdate(string url)
        {
            return false;
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }

        public void ConfirmVersionUpdate()
        {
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
