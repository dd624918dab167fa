/*
 * Creates a UserLoginContext per WindowsUser, handing each one the listener factory and the UI and
 * service paths fixed at construction.
 */
using Torlavio.Stratus.WindowsClient.Plap.Factory;
using Windows.Shared.UserSessionInfo;

namespace Torlavio.Stratus.WindowsClient.Plap.Login
{
    public class UserLoginContextFactory:IUserLoginContextFactory
    {
        private readonly PlapPipeServiceListenerFactory _listenerFactory;
        private readonly string _uiPath;
        private readonly string _servicePath;

        public UserLoginContextFactory(PlapPipeServiceListenerFactory listenerFactory, string uiPath, string servicePath)
        {
            _listenerFactory = listenerFactory;
            _uiPath = uiPath;
            _servicePath = servicePath;
        }

        /// <summary>
        /// Each call builds a new context; nothing is cached, even for the same user.
        /// </summary>
        public UserLoginContext Create(WindowsUser user)
        {
            return new UserLoginContext(_listenerFactory, _uiPath, _servicePath, user);
        }
    }
}
