using Shared.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.DeviceClaims.Implementations;

namespace Torlavio.Stratus.WindowsClient.Script
{
    /// <summary>
    /// Runs ".vbs" device scripts with the console script host (cscript), whose WScript.Echo
    /// output becomes the claim. Hosts without Windows Script Host have no interpreter unless a
    /// cscript is on the PATH, and such scripts then fail to start.
    /// </summary>
    public class VbScriptExtension : ScriptExtensionHandler
    {
        public VbScriptExtension() : base(".vbs")
        {
        }

        protected override IEnumerable<string> InterpreterCandidates
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return new[] { "cscript" };
                }

                return new[] { Path.Combine(Environment.SystemDirectory, "cscript.exe"), "cscript.exe" };
            }
        }

        /// <summary>
        /// Batch mode (//B) is not used: it would also silence WScript.Echo. The console host
        /// reports script errors on standard error, not in dialogs.
        /// </summary>
        protected override string CreateArguments(string scriptPath, string args)
        {
            return $"//NoLogo {ConsoleExecutor.QuoteArgument(scriptPath)} {args}".TrimEnd();
        }
    }
}
