using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised with the newly collected device claims.
    /// </summary>
    public delegate void UntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken);
}
