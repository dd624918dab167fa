/*
 * Factory contract that builds a UserLoginContext for a given WindowsUser.
 */
using Windows.Shared.UserSessionInfo;

namespace Torlavio.Stratus.WindowsClient.Plap.Login
{
    public interface IUserLoginContextFactory
    {
        UserLoginContext Create(WindowsUser user);
    }
}
