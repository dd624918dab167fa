/*
 * Names the host platform that DetectOs reports.
 */
namespace Shared.Debug
{
    public enum OperatingSystem
    {
        Unknown,
        Windows,
        Osx,
        Linux
    }
}
