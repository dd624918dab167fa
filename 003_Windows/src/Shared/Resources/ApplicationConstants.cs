/*
 * Internal string constants for the application's identifier, executable, registry key, credential
 * key, certificate store and update service; RegistryConstants builds its paths from Id and
 * Executable.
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
