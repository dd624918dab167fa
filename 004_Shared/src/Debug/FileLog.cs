using System;
using System.IO;

namespace Shared.Debug
{
    /// <summary>
    /// Appends timestamped, level-tagged lines to &lt;directory&gt;/&lt;name&gt;.log. I/O errors
    /// are swallowed.
    /// </summary>
    public class FileLog : ILogger
    {
        private readonly object _lock = new object();
        private readonly string _path;

        public FileLog(string directory, string name)
        {
            _path = Path.Combine(directory, name + ".log");
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception)
            {
                // Writing will fail quietly too.
            }
        }

        public void Write(LogLevel level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}\n";
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(_path, line);
                }
                catch (Exception)
                {
                    // Logging must never break the program.
                }
            }
        }
    }
}
