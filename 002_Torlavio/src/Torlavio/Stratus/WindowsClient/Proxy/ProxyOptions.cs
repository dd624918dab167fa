using CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class ProxyOptions : SharedServiceOptions
    { }
}
