/*
 * A proxy auto-config implementation whose methods accept their calls and do nothing.
 */
namespace Shared.Proxy
{
    internal class NullProxyAutoConfig : IProxyAutoConfig
    {
        public void SetProxyAutoConfigUrl(string url)
        {
        }

        public void ClearProxyAutoConfig()
        {
        }
    }
}
