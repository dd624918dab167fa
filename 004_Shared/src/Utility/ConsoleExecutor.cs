using System;
using System.Diagnostics;

namespace Shared.Utility
{
    public static class ConsoleExecutor
    {
        /// <summary>
        /// Runs the program directly without a shell and returns its standard output with trailing
        /// newline characters removed. Only standard output is read, so the call blocks until the
        /// process closes that stream.
        /// </summary>
        public static string Execute(string shellExecutor, string arguments)
        {
            var processInfo = new ProcessStartInfo(shellExecutor, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var process = new Process {StartInfo = processInfo})
            {
                process.Start();

                var result = process.StandardOutput.ReadToEnd();

                return result.TrimEnd(Environment.NewLine.ToCharArray());
            }
        }

        /// <summary>
        /// Wraps the arguments in single quotes for the platform shell, so a single quote inside
        /// the arguments ends the quoting early. On Windows they go in double quotes after
        /// cmd.exe's /S /C, which strips those two quotes and runs the rest as written.
        /// </summary>
        public static string ExecuteShell(string arguments)
        {
            var shellExecutor = "/bin/sh";
            var shellExecutorArgument = "-c";
            var quote = "'";
            // Any system that is not Windows keeps the /bin/sh -c defaults set above.
            var os = Debug.PlatformInformation.DetectOs();
            if (os == Debug.OperatingSystem.Windows)
            {
                shellExecutor = "cmd.exe";
                shellExecutorArgument = "/S /C";
                quote = "\"";
            } 
            else if (os == Debug.OperatingSystem.Osx)
            {
                shellExecutor = "/bin/sh";
                shellExecutorArgument = "-c";
            }

            return Execute(shellExecutor, shellExecutorArgument + " " + quote + arguments + quote);
        }

        /// <summary>
        /// Quotes one argument so that quotes and trailing backslashes inside it survive the
        /// command-line split (MSVCRT rules, which Mono also follows on Unix).
        /// </summary>
        public static string QuoteArgument(string argument)
        {
            var quoted = new System.Text.StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }

            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }
    }
}
