using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised with the new claims token, or with null once the token has been dropped.
    /// </summary>
    public delegate void ClaimsTokenUpdated(ClaimsToken claimsToken);
}
