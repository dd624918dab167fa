using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The device claims the client reports about itself. The controller and the gateways get them
    /// through TokenParser.CreateUntrustedClaimsToken.
    /// </summary>
    public class UntrustedClaimsToken
    {
        /// <summary>
        /// The claims by name.
        /// </summary>
        public Dictionary<string, object> Plain { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Sets the claim, replacing any earlier value of that name.
        /// </summary>
        public void AddClaim(string name, object value)
        {
            Plain[name] = value;
        }

        /// <summary>
        /// Sets every given claim, replacing earlier values of the same names.
        /// </summary>
        public void AddClaims(Dictionary<string, object> claims)
        {
            foreach (var claim in claims)
            {
                AddClaim(claim.Key, claim.Value);
            }
        }
    }
}
