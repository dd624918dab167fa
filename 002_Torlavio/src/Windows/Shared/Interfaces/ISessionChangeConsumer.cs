/*
 * Callback contract that is told when a WindowsUser joins or leaves a session.
 */
using Windows.Shared.UserSessionInfo;

namespace Windows.Shared.Interfaces
{
    public interface ISessionChangeConsumer
    {
        void NewSessionUser(WindowsUser user);
        void RemovedSessionUser(WindowsUser user);
    }
}
