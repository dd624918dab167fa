using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised with the new authorization data, or with null once it has been dropped.
    /// </summary>
    public delegate void EntitlementTokensUpdated(AuthorizationData authorizationData);
}
