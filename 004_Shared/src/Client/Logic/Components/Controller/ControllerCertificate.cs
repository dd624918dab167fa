/*
 * Builds the name under which a client certificate is stored by joining a distinguished name and
 * the controller host with "@", and checks whether secure storage holds a certificate under that
 * name.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerCertificate
    {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            return distinguishedName + "@" + controllerUrl.Url.Host;
        }

        public static bool ClientCertificateExists(ControllerUrl controllerUrl, ISecureStorage secureStorage, string distinguishedName)
        {
            var storageName = CreateCertificateStorageName(controllerUrl, distinguishedName);
            return secureStorage.FetchClientCertificate(storageName) != null;
        }
    }
}
