namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Marks the sign-in step that takes the user's proof of identity (credentials, certificate or
    /// single sign-on), as opposed to the controller and provider steps before it.
    /// </summary>
    public interface IAuthenticationsAction : ILoginAction
    {
    }
}
