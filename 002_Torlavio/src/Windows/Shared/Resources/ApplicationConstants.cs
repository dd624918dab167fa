/*
 * Fixed identifiers shared across the Windows code: the application id and executable name, the
 * registry, credential and certificate-store keys, and the updater service's name and display
 * name.
 */
namespace Windows.Shared.Resources
{
    internal static class ApplicationConstants
    {
        public const string Id = "EvsaTix";
        public const string Executable = "EvsaTix SDP";

        public const string RegKeyId = "EvsaTix";
        public const string CredentialKeyId = "EvsaTix";
        public const string RegistryName = "Software\\\\Eldemex\\\\EvsaTix";
        public const string CertificateStoreName = "EvsaTix";

        public const string UpdaterServiceName = "EvsatixUpdateService";
        public const string UpdaterServiceDisplayName = "EvsaTix SDP Update Service";
    }
}
