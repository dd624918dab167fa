/*
 * Internal names for the service keychain target prefix and for the named pipes used between the
 * services, the UI and the updater.
 */
namespace Windows.Shared.Resources
{
    static class ServiceConstants
    {
        public const string ServiceKeychainTargetPrefix = "EvsaTixService:";
        public const string PipeServiceName = "evsatix.headless.service";
        public const string PlapPipeServiceName = "evsatix.plap.service";
        /// <summary>
        /// Holds a {0} placeholder, so it has to go through string.Format before it can name a
        /// pipe.
        /// </summary>
        public const string UiPipeServiceNameFormat = "evsatix.ui.{0}";
        public const string UiPlapPipeServiceName = "evsatix.plap.ui";
        public const string TunPipeName = "evsatixtun";
        public const string UpdateServicePipeName = "evsatix.updater.service";
        public const string UpdateServiceUiPipeName = "evsatix.updater.ui";
    }
}
