using Shared.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.DeviceClaims.Implementations;

namespace Torlavio.Stratus.WindowsClient.Script
{
    /// <summary>
    /// Runs ".ps1" device scripts with Windows PowerShell, or with PowerShell 7 (pwsh) where that
    /// is what is installed, as on Unix. The script's own execution policy is bypassed on Windows;
    /// elsewhere PowerShell has none.
    /// </summary>
    public class PowerShellScriptExtension : ScriptExtensionHandler
    {
        public PowerShellScriptExtension() : base(".ps1")
        {
        }

        protected override IEnumerable<string> InterpreterCandidates
        {
            get
            {
                if (!IsWindows)
                {
                    return new[] { "pwsh", "powershell" };
                }

                return new[]
                {
                    Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                    "powershell.exe",
                    "pwsh.exe"
                };
            }
        }

        protected override string CreateArguments(string scriptPath, string args)
        {
            var executionPolicy = IsWindows ? "-ExecutionPolicy Bypass " : string.Empty;
            return $"-NoLogo -NoProfile -NonInteractive {executionPolicy}-File {ConsoleExecutor.QuoteArgument(scriptPath)} {args}".TrimEnd();
        }

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }
}
