/*
 * Drives a SAML login through the login-action base: CreateLoginContract reports only whether a
 * login is in progress, and the response's controller and provider goto values are passed to
 * SubmitWithLinks.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class SamlLoginAction : AuthenticationLoginAction<LiveSamlProviderContract>
    {
        public bool LoginInProgress { get; set; }

        protected override void SubmitResponse(LiveSamlProviderContract contract)
        {            
            Log.Trace("[FeedTask: samlAction]");

            // Both goto values come straight from the response, unlike TrustCertificateAction,
            // which fixes the second one.
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        protected override LiveSamlProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: samlLoginAction]");

            return new LiveSamlProviderContract()
            {
                LoginInProgress = LoginInProgress
            };
        }
    }
}
