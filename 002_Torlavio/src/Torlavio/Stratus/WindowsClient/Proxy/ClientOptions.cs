/*
 * Defines the "client" verb, which carries SharedServiceOptions' logging and pipe switches.
 */
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    [Verb("client", HelpText = "Run as standard client")]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class ClientOptions : SharedServiceOptions
    {
    }
}
