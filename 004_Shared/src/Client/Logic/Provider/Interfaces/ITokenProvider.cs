using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Holds the claims token and the entitlement tokens of the session and tells how long each
    /// stays usable. An expired token is never reported as Valid.
    /// </summary>
    public interface ITokenProvider
    {
        /// <summary>
        /// Raised after ClaimsToken is assigned, once its validity has been reset.
        /// </summary>
        event ClaimsTokenUpdated OnClaimsTokenUpdated;

        /// <summary>
        /// Raised after AuthorizationData is assigned, once the entitlement validity has been
        /// reset.
        /// </summary>
        event EntitlementTokensUpdated OnEntitlementTokensUpdated;

        /// <summary>
        /// Assigning a token makes ClaimsTokenValidity Valid again, unless its lifetime is
        /// already running out.
        /// </summary>
        ClaimsToken ClaimsToken { get; set; }

        /// <summary>
        /// Assigning new data makes EntitlementTokensValidity Valid again, unless a token's
        /// lifetime is already running out.
        /// </summary>
        AuthorizationData AuthorizationData { get; set; }

        /// <summary>
        /// Reads give the stored value, or Expiring / Expired once the token's lifetime or a
        /// revocation notice says so.
        /// </summary>
        TokenValidity ClaimsTokenValidity { get; set; }

        /// <summary>
        /// Reads give the stored value, or Expiring / Expired once the lifetime of any entitlement
        /// token or a revocation notice says so.
        /// </summary>
        TokenValidity EntitlementTokensValidity { get; set; }

        /// <summary>
        /// The entitlement token of the named site, or null when there is none.
        /// </summary>
        EntitlementToken GetEntitlementToken(string siteName);

        /// <summary>
        /// Seconds until the token stops being usable, by its expiry or a revocation notice; 0 for
        /// an unknown token.
        /// </summary>
        int GetRevocationTime(string tokenId);

        /// <summary>
        /// Records a renewal or revocation notice: the token stops being usable after timeLeft
        /// seconds and has to be renewed before then.
        /// </summary>
        void UpdateTokenId(string tokenId, int timeLeft);

        /// <summary>
        /// Drops every token and notice, as at logout.
        /// </summary>
        void CleanUp();
    }
}
