using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Source of the device claims that are sent to the controller and the gateways.
    /// </summary>
    public interface IUntrustedClaimsTokenConsumer
    {
        UntrustedClaimsToken UntrustedClaimsToken { get; }

        event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;
    }
}
