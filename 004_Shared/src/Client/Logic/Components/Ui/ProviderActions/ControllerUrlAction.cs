using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks for the controller address, which may carry a URL configuration, or for clearing the
    /// saved one.
    /// </summary>
    public class ControllerUrlAction : LoginAction<LiveControllerUrlContract>
    {
        /// <summary>
        /// The address as shown and typed. A stored SPA key shows as its first characters
        /// followed by "...".
        /// </summary>
        public string ControllerUrlDisplayString { get; set; }
        public string CaFingerprint { get; set; }
        public bool ClearControllerUrl { get; set; }
        public bool HasSavedUrl { get; set; }
        public ErrorMessage ControllerErrorMessage { get; set; }

        public override List<ErrorMessage> GetErrorMessages()
        {
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, ControllerErrorMessage);
        }

        /// <summary>
        /// The typed address and the clear choice are stored before SubmitWithLinks; going on to
        /// the provider step is not offered before a controller is set.
        /// </summary>
        protected override void SubmitResponse(LiveControllerUrlContract contract)
        {
            Log.Trace("[FeedTask: controllerUrlAction]");

            ControllerUrlDisplayString = contract.InputtedControllerUrl;
            ClearControllerUrl = contract.ClearControllerUrl;
            SubmitWithLinks(contract.GotoControllerUrl);
        }

        /// <summary>
        /// The service answers with its configured address, which may carry a URL configuration,
        /// and never clears it.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            ControllerUrlDisplayString = configurationManager.ServiceControllerUrl;
            ClearControllerUrl = false;
            SubmitWithLinks(false);
        }

        protected override LiveControllerUrlContract CreateLoginContract()
        {
            Log.Debug("[Contract: controllerUrlAction]");

            // The display string is put on the contract here, so the base keeps it instead of
            // formatting ControllerUrl, and the masked SPA key stays visible.
            return new LiveControllerUrlContract
            {
                InputtedControllerUrl = ControllerUrlDisplayString,
                ControllerUrlErrorMessage = ErrorMessage.HasError(ControllerErrorMessage) ? ControllerErrorMessage.Message : null,
                SpaKeyInMemory = ControllerUrlDisplayString != null && ControllerUrlDisplayString.EndsWith("..."),
                ClearControllerUrl = ClearControllerUrl,
                SavedUrl = HasSavedUrl
            };
        }
    }
}
