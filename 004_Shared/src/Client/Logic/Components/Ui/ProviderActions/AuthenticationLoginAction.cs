using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base of the steps that sign in with the chosen identity provider.
    /// </summary>
    public abstract class AuthenticationLoginAction<TContract> : LoginAction<TContract>, IAuthenticationsAction
        where TContract : LiveLoginContract
    {
    }
}
