/*
 * Defines the "headless" verb with only the shared options; its usage examples are generated for
 * this type by CreateExamples with a null argument.
 */
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    [Verb("headless", HelpText = "Run client as headless service (only use for Windows services)")]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class HeadlessOptions : SharedOptions
    {
        [Usage]
        public static System.Collections.Generic.IEnumerable<Example> Examples =>
            CreateExamples<HeadlessOptions>(null);
    }
}
