using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Fetches CA certificates from the controller, each as a base64 DER string.
    /// </summary>
    public interface ICaCertificateFetcher
    {
        /// <summary>
        /// Runs before the CA is trusted, so the connection is not validated against it.
        /// </summary>
        string GetCaCertificate(ControllerUrl controllerUrl);

        /// <summary>
        /// Throws HttpNotFoundException when the controller has no next CA.
        /// </summary>
        string GetNextCaCertificate(ClaimsToken token);
    }
}
