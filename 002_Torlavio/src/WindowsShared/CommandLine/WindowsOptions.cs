/*
 * Base options shared by the Windows command lines: a -l/--loglevel switch, and helpers that build
 * help examples for derived option classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using Shared.Debug;

namespace WindowsShared.CommandLine
{
    public class WindowsOptions
    {
        [Option('l', "loglevel", Required = false, HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")", Default = null)]
        public string LogLevel { get; set; }

        public LogLevel GetParsedLogLevel()
        {
            // Parsing is case-insensitive, so "Debug" and "debug" both work; null, empty or
            // unknown text falls back to Info.
            if (Enum.TryParse<LogLevel>(LogLevel, true, out var parsedLogLevel))
            {
                return parsedLogLevel;
            }

            return Shared.Debug.LogLevel.Info;
        }

        protected static IEnumerable<Example> CreateExamples<T>(IEnumerable<Example> additionalExamples = null) where T: WindowsOptions, new()
        {
            var list = WindowsExamples<T>().ToList();

            // The log-level example always comes first; a null list adds nothing.
            list.AddRange(additionalExamples ?? new List<Example>());
            return list;
        }

        protected static IEnumerable<Example> WindowsExamples<T>() where T: WindowsOptions, new()
        {
            // T needs a parameterless constructor so that an instance with only LogLevel set can
            // be rendered as the example command line.
            return new List<Example>
            {
                new Example("Use debug log level", new T() { LogLevel = "debug" })
            };
        }
    }
}
