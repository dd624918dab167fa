/*
 * Outcome of a Windows command-line parse. Only Success hands control to the inner parser's own
 * result.
 */
namespace WindowsShared.CommandLine
{
    public enum WindowsParsedResult
    {
        Success,
        NoVerb,
        VersionRequested,
        Error
    }
}
