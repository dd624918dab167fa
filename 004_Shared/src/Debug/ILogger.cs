namespace Shared.Debug
{
    /// <summary>
    /// Sink that Log hands each message to once it has passed the level filter.
    /// </summary>
    public interface ILogger
    {
        void Write(LogLevel level, string message);
    }
}
