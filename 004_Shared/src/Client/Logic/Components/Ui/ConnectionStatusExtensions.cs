namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Groups the connection states by whether a user is signed in.
    /// </summary>
    public static class ConnectionStatusExtensions
    {
        /// <summary>
        /// True for every signed-in state, including Disconnected, where the user is signed in but
        /// no gateway is connected.
        /// </summary>
        public static bool IsLoggedIn(this ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.Connecting:
                case ConnectionStatus.Connected:
                case ConnectionStatus.PartiallyConnected:
                case ConnectionStatus.Disconnected:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when no user is signed in: while signing in (Idle) or while signing out.
        /// </summary>
        public static bool IsDisconnected(this ConnectionStatus status)
        {
            return status == ConnectionStatus.Idle || status == ConnectionStatus.Disconnecting;
        }
    }
}
