/*
 * Asks whether the client should keep running; the null version always answers true.
 */
namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        bool ShouldIBeRunning { get; }
    }

    public class NullPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;
    }
}
