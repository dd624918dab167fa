namespace Shared.Debug
{
    /// <summary>
    /// Ascending verbosity: a level lets through every message of its own level and of the levels
    /// before it. LogOnly is the value read when no level is configured.
    /// </summary>
    public enum LogLevel
    {
        LogOnly,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace,
        Dump
    }
}
