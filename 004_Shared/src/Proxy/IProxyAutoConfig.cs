namespace Shared.Proxy
{
    /// <summary>
    /// Points the system's proxy settings at a proxy auto-config (PAC) address, or clears it.
    /// </summary>
    public interface IProxyAutoConfig
    {
        void SetProxyAutoConfigUrl(string url);

        void ClearProxyAutoConfig();
    }
}
