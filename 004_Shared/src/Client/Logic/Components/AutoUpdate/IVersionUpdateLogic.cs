namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Offers and installs a newer client when the controller names an update URL.
    /// </summary>
    public interface IVersionUpdateLogic
    {
        /// <summary>
        /// Starts handling the update at the URL; returns false when this logic does not update.
        /// </summary>
        bool TriggerVersionUpdate(string url);

        bool HasPendingVersionUpdate();

        /// <summary>
        /// Called when the user agrees to install the update.
        /// </summary>
        void ConfirmVersionUpdate();

        /// <summary>
        /// Hands the downloaded installer over; returns false when nothing was started.
        /// </summary>
        bool StartUpdating();

        /// <summary>
        /// Called when a UI connects, to report an update that has just been installed.
        /// </summary>
        void CheckPostUpgrade();
    }
}
