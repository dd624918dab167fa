using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Renews a SAML provider by opening the external identity provider in the browser, where the
    /// controller redirected the sign-in, and waiting until a SAML response is assigned to the
    /// provider's Token.
    /// </summary>
    public class SamlProviderHandler : ProviderHandler
    {
        private readonly SamlProvider _provider;
        private Action _done;

        public SamlProviderHandler(IActionCenterProvider actionCenter, SamlProvider provider)
            : base(actionCenter, provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Without renewal a waiting SAML response is used as it is. With renewal the user agrees
        /// first, and then the browser opens. done also runs when the browser cannot be opened, so
        /// the caller finds no Token and reports the failure.
        /// </summary>
        public override void RenewToken(int timeLeft, Action done, bool renewal)
        {
            if (!renewal && _provider.Token != null)
            {
                done();
                return;
            }

            _done = done;
            if (!renewal)
            {
                SignInAtIdentityProvider();
                return;
            }

            var prompt = new RenewSamlTokenAction(_provider.GetName(), timeLeft);

            void HandleInput()
            {
                HidePrompt();
                SignInAtIdentityProvider();
            }

            void HandleCancel()
            {
                ClosePrompt();
                _done = null;
            }

            OpenPrompt(prompt, HandleInput, HandleCancel);
        }

        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordSamlAction(_provider.GetName(), message, remedyProperties);
        }

        /// <summary>
        /// Also stops waiting for a SAML response.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            _provider.OnTokenReceived -= HandleTokenReceived;
            _done = null;
        }

        private void SignInAtIdentityProvider()
        {
            // The response presented last is used up; the next one comes from the browser.
            _provider.Token = null;
            _provider.OnTokenReceived -= HandleTokenReceived;
            _provider.OnTokenReceived += HandleTokenReceived;
            SamlTokenReceiver.Expect(_provider);

            // Only a web address is opened, never a local program or file.
            if (!Uri.TryCreate(_provider.Location, UriKind.Absolute, out var location) ||
                (location.Scheme != Uri.UriSchemeHttps && location.Scheme != Uri.UriSchemeHttp))
            {
                Log.Error($"No web address of the identity provider '{_provider.GetName()}' to sign in at: '{_provider.Location}'.");
                Finish();
                return;
            }

            try
            {
                Log.Info($"Opening the identity provider '{_provider.GetName()}' in the browser.");
                // Mono's shell execute cannot open a web address; off Windows xdg-open does.
                Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? new ProcessStartInfo(location.AbsoluteUri)
                    : new ProcessStartInfo("xdg-open", "\"" + location.AbsoluteUri + "\"") {UseShellExecute = false});
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is IOException || e is PlatformNotSupportedException)
            {
                Log.Error($"The browser could not be opened for the identity provider '{_provider.GetName()}'. Reason: {e.Message}");
                Finish();
            }
        }

        private void HandleTokenReceived()
        {
            Log.Info($"SAML response received for '{_provider.GetName()}'.");
            Finish();
        }

        /// <summary>
        /// Ends one sign-in at the identity provider. The callback stays for the next answer to
        /// the prompt, after a failed sign-in showed its error there.
        /// </summary>
        private void Finish()
        {
            _provider.OnTokenReceived -= HandleTokenReceived;
            _done?.Invoke();
        }
    }
}
