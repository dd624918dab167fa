using System.Threading;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Service
{
    /// <summary>
    /// Hands the SAML response the identity provider posts to SamlService to the SAML provider
    /// whose sign-in opened the browser last. One response is handed over per sign-in.
    /// </summary>
    public static class SamlTokenReceiver
    {
        private static SamlProvider _expecting;

        /// <summary>
        /// The provider's sign-in at the identity provider has begun; the next response is its.
        /// </summary>
        public static void Expect(SamlProvider provider)
        {
            _expecting = provider;
        }

        /// <summary>
        /// For SamlService.OnSamlTokenReceived: sets the response as the expecting provider's
        /// Token. A response that nobody expects is dropped.
        /// </summary>
        public static void Receive(SamlTokenContract contract)
        {
            var provider = Interlocked.Exchange(ref _expecting, null);
            if (provider == null)
            {
                Log.Warn("A SAML response arrived while no sign-in was waiting for one.");
                return;
            }

            provider.Token = contract.SAMLResponse;
        }
    }
}
