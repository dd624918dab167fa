using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// What a sign-in leaves for the caller to show: a password-expiry warning, or null.
    /// </summary>
    public class PostAuthenticationResponse
    {
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
