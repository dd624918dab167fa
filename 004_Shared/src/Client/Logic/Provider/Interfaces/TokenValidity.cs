namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// How usable a token still is. Anything other than Valid makes the controller logic fetch a
    /// new one: NeedsRefresh asks for a refresh of the same token, the others for a new token.
    /// </summary>
    public enum TokenValidity
    {
        Valid,
        Expiring,
        NeedsRefresh,
        Expired,
        RenewClaimTokenToken
    }
}
