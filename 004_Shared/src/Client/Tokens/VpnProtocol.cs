namespace Shared.Client.Tokens
{
    /// <summary>
    /// Transport of a gateway's tunnel. The tun service gets the lower-cased name.
    /// </summary>
    public enum VpnProtocol
    {
        Tls,
        Dtls
    }
}
