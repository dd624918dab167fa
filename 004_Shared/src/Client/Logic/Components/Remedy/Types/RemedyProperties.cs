/*
 * Pairs a claim suffix with the identity provider's GUID. The string constructor maps a null
 * provider id to Guid.Empty. Any other text goes to new Guid, which throws FormatException on
 * malformed input, an empty string included.
 */
using System;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class RemedyProperties
    {
        public string ClaimSuffix { get; }
        public Guid ProviderId { get; }

        public RemedyProperties(string claimSuffix, Guid providerId)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
        }

        public RemedyProperties(string claimsSuffix, string providerId)
        {
            ClaimSuffix = claimsSuffix;
            ProviderId = providerId == null ? Guid.Empty : new Guid(providerId);
        }

        public override string ToString()
        {
            return string.Format(@"ClaimSuffix {0}, ProviderId {1}", ClaimSuffix, ProviderId);
        }
    }
}
