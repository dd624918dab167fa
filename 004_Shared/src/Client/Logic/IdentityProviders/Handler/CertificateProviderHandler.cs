using System;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Renews a certificate provider once the user agrees to sign with the chosen certificate
    /// again.
    /// </summary>
    public class CertificateProviderHandler : ProviderHandler
    {
        private readonly CertificateProvider _provider;

        public CertificateProviderHandler(IActionCenterProvider actionCenter, CertificateProvider provider)
            : base(actionCenter, provider)
        {
            _provider = provider;
        }

        public override void RenewToken(int timeLeft, Action done, bool renewal)
        {
            if (!renewal && !_provider.RequireUiAction())
            {
                done();
                return;
            }

            var prompt = new RenewCertificateAction(_provider.GetName(), timeLeft);

            void HandleInput()
            {
                HidePrompt();
                done();
            }

            OpenPrompt(prompt, HandleInput, ClosePrompt);
        }

        /// <summary>
        /// The prompt signs with the chosen certificate when it is answered.
        /// </summary>
        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordCertificateAction(message, remedyProperties, _provider.CreateSignedData);
        }
    }
}
