using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Signs in with a user name and password; a wrong or missing password is reported in
    /// CredentialsErrorMessage.
    /// </summary>
    public class CredentialsLoginAction : AuthenticationLoginAction<LiveCredentialProviderContract>
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
        public bool CredentialStorageAvailable { get; set; }
        public ErrorMessage CredentialsErrorMessage { get; set; }

        public override List<ErrorMessage> GetErrorMessages()
        {
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, CredentialsErrorMessage);
        }

        protected override void SubmitResponse(LiveCredentialProviderContract contract)
        {
            Log.Trace("[FeedTask: credentialsLoginAction]");

            Username = contract.Username;
            Password = contract.Password;
            RememberMe = contract.RememberMe;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        /// <summary>
        /// The service answers with its stored credentials; when none are stored both fields are
        /// empty and the sign-in step reports the missing credentials.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            var credentials = configurationManager.GetCredentials();
            Username = credentials?.Username;
            Password = credentials?.Password;
            SubmitWithLinks(false);
        }

        protected override LiveCredentialProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: credentialsLoginAction]");

            return new LiveCredentialProviderContract
            {
                CredentialsErrorMessage = ErrorMessage.HasError(CredentialsErrorMessage) ? CredentialsErrorMessage.Message : null,
                Username = Username,
                Password = Password,
                RememberMe = RememberMe,
                CredentialStorageAvailable = CredentialStorageAvailable
            };
        }
    }
}
