/*
 * Names shared by the client and its services: a keychain target prefix and the named-pipe names
 * for the headless, Plap, UI, tunnel and updater channels.
 */
namespace Windows.Shared.Resources
{
    internal static class ServiceConstants
    {
        public const string ServiceKeychainTargetPrefix = "EvsaTixService:";

        public const string PipeServiceName = "evsatix.headless.service";
        public const string PlapPipeServiceName = "evsatix.plap.service";
        /// <summary>
        /// Composite format string with one placeholder. string.Format(UiPipeServiceNameFormat, 2)
        /// yields a name ending in ".ui.2".
        /// </summary>
        public const string UiPipeServiceNameFormat = "evsatix.ui.{0}";
        public const string UiPlapPipeServiceName = "evsatix.plap.ui";
        public const string TunPipeName = "evsatixtun";

        public const string UpdateServicePipeName = "evsatix.updater.service";
        public const string UpdateServiceUiPipeName = "evsatix.updater.ui";
    }
}
