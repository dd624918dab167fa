/*
 * Sends level-tagged messages to one process-wide sink. Each shortcut method passes its level to
 * Write, which drops the message unless a Logger is set and the level is not greater than Level.
 * Setting Level raises OnLogLevelChanged so listeners can follow the new filter.
 */
using System;

namespace Shared.Debug
{
    public delegate void LogLevelChangedDelegate(LogLevel level);

    /// <summary>
    /// Level-filtered logging to the sink in Logger. Without a sink nothing is written; it never
    /// writes to stdout and never throws.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Until Level is set, messages at levels greater than Info are dropped.
        /// </summary>
        private static LogLevel _level = LogLevel.Info;

        public static event LogLevelChangedDelegate OnLogLevelChanged;

        public static ILogger Logger { get; set; }

        public static LogLevel Level
        {
            get => _level;
            set
            {
                _level = value;
                // Raised on every set, even when the new value equals the old one.
                OnLogLevelChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Lets callers skip building costly trace text: true only when a sink exists and Level is
        /// Trace or above.
        /// </summary>
        public static bool IsTraceEnabled => Logger != null && _level >= LogLevel.Trace;

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // Read once into a local, so a Logger cleared by another thread between the check and
            // the call cannot cause a null dereference.
            var logger = Logger;
            if (logger == null || level > _level)
            {
                return;
            }

            try
            {
                logger.Write(level, message);
            }
            catch (Exception)
            {
                // A failing sink must not take the caller down.
            }
        }
    }
}
