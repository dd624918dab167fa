using System;
using System.Collections.Generic;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Extensions
{
    public static class IdentityProviderExtensions
    {
        /// <summary>
        /// The provider whose name, or else whose display name, is the given one, ignoring case;
        /// null when none is.
        /// </summary>
        public static IdentityProvider GetProviderFromAnyName(this List<IdentityProvider> providers, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return providers.Find(provider => string.Equals(provider?.Name, name, StringComparison.OrdinalIgnoreCase)) ??
                   providers.Find(provider => string.Equals(provider?.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
