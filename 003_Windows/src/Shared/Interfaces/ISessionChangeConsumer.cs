/*
 * Contract for consumers told of each Windows session user that is added or removed.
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
