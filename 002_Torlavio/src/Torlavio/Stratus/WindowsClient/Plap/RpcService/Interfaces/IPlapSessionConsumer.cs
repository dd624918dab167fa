/*
 * Contract for a consumer that is told about user login and logout and reports the current user
 * and whether a session is active.
 */
namespace Torlavio.Stratus.WindowsClient.Plap.RpcService.Interfaces
{
    public interface IPlapSessionConsumer
    {
        string PlapUser { get; }

        bool UserPlapSessionIsActive { get; }

        void LoggedInPlapUser(string username, string domain);
        void LoggedOutPlapUser();
    }
}
