using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Torlavio.Stratus.WindowsClient.SettingsManagement;

namespace Torlavio.Stratus.WindowsClient
{
    /// <summary>
    /// What an application builds in CreateConfiguration and uses in its later steps.
    /// </summary>
    public class WindowsLogicConfiguration
    {
        public ActionCenter ActionCenter { get; set; }
        public AppConfiguration AppConfiguration { get; set; }
        public LogicFactory LogicFactory { get; set; }
        public IConfiguratorManager ConfiguratorManager { get; set; }
        public SecureStorageBase SecureStorageBase { get; set; }

        /// <summary>
        /// The update logic that CheckUpdateAvailable looks at; null when the application keeps
        /// none outside its logic factory.
        /// </summary>
        public IVersionUpdateLogic VersionUpdateLogic { get; set; }
    }
}
