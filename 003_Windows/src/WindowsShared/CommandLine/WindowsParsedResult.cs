/*
 * Outcome of command-line parsing: success, no verb, a version request or an error.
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
