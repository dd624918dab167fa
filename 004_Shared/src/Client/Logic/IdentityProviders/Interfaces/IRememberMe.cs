namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    /// <summary>
    /// An identity provider that may sign in again on its own at the next start, if the user
    /// chose so.
    /// </summary>
    public interface IRememberMe
    {
        bool RememberMe();

        void SetRememberMe(bool rememberMe);
    }
}
