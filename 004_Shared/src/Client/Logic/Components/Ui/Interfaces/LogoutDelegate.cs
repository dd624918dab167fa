using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// A request to sign out; the error, if any, is shown at the next sign-in.
    /// </summary>
    public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage error);
}
