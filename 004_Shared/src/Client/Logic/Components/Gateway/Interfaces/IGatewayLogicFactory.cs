namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Creates the logic for one gateway of a site.
    /// </summary>
    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// Returns null when the site's entitlement token names no such gateway.
        /// </summary>
        IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName);
    }
}
