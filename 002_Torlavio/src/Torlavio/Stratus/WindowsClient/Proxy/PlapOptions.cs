/*
 * Defines the "plap" verb and a hidden "--plap" verb that inherits all of its options; the dash
 * form is the one UserLoginContext passes when it starts the UI.
 */
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    [Verb("plap", HelpText = "Run client as Windows SSO service (only use for Windows services)")]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class PlapOptions : SharedOptions
    {
        [Usage]
        public static System.Collections.Generic.IEnumerable<Example> Examples =>
            CreateExamples<PlapOptions>(null);
    }

    /// <summary>
    /// Hidden keeps this alias out of the help listing while it still parses.
    /// </summary>
    [Verb("--plap", HelpText = "Run client as Windows SSO service (only use for Windows services)", Hidden = true)]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class PlapBackwardCompatibilityOptions : PlapOptions
    { }
}
