using System;

namespace Shared.Debug
{
    /// <summary>
    /// Writes timestamped, level-tagged lines to the standard output.
    /// </summary>
    public class ConsoleLog : ILogger
    {
        public void Write(LogLevel level, string message)
        {
            Console.Out.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}");
        }
    }
}
