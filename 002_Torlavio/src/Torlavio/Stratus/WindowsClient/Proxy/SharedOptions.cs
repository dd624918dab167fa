using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class SharedOptions : WindowsOptions
    { }
}
