using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Runs device scripts of one file extension through their interpreter: the first of the
    /// interpreter candidates that exists, either as a full path or found on the PATH.
    /// </summary>
    public abstract class ScriptExtensionHandler
    {
        protected ScriptExtensionHandler(string extension)
        {
            Extension = extension;
        }

        /// <summary>
        /// The file extension with its dot, for example ".ps1".
        /// </summary>
        public string Extension { get; }

        /// <summary>
        /// Full paths or file names of the interpreters that can run the scripts, best first.
        /// </summary>
        protected abstract IEnumerable<string> InterpreterCandidates { get; }

        public bool CanHandle(string scriptPath)
        {
            return string.Equals(Path.GetExtension(scriptPath), Extension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws InvalidOperationException when no interpreter for the extension is installed.
        /// </summary>
        public ProcessStartInfo CreateStartInfo(string scriptPath, string args)
        {
            var interpreter = FindInterpreter();
            if (interpreter == null)
            {
                throw new InvalidOperationException(
                    $"No interpreter for '{Extension}' scripts is installed (looked for {string.Join(", ", InterpreterCandidates)}).");
            }

            return new ProcessStartInfo(interpreter, CreateArguments(scriptPath, args));
        }

        /// <summary>
        /// The interpreter's command line that runs the script with the given arguments; args is
        /// a command-line fragment and is appended as it is.
        /// </summary>
        protected abstract string CreateArguments(string scriptPath, string args);

        private string FindInterpreter()
        {
            var searchPath = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var candidate in InterpreterCandidates)
            {
                if (Path.IsPathRooted(candidate))
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }

                    continue;
                }

                var found = searchPath
                    .Select(directory => directory.Trim('"'))
                    .Where(directory => directory.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                    .Select(directory => Path.Combine(directory, candidate))
                    .FirstOrDefault(File.Exists);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
