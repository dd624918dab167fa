/*
 * Defines the hidden "utility" verb; its -w switch is what UserLoginContext passes so that the
 * process waits for the tray before the UI starts.
 */
using CommandLine;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    [Verb("utility", HelpText = "Use for extra utility options", Hidden = true)]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class UtilityOptions : WindowsOptions
    {
        [Option('w', "waitforwindows", Required = false, Default = false,
            HelpText = "Wait for Windows Tray to load and then return")]
        public bool WaitForWindows { get; set; }
    }
}
