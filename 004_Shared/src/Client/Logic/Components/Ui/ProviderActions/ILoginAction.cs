using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A step of the sign-in wizard. The Goto flags send the wizard back to the controller or
    /// provider step; a service answers it from its stored configuration.
    /// </summary>
    public interface ILoginAction : IAction
    {
        bool GotoProvider { get; set; }
        bool GotoControllerUrl { get; set; }
        bool GotoAuthentication { get; set; }
        bool WizardEnabled { get; set; }
        bool Authenticating { get; set; }
        string IdentityProviderName { get; set; }
        Uri ControllerUrl { get; set; }
        ErrorMessage ErrorMessage { get; set; }

        event System.Action OnUserInput;
        event System.Action OnCancel;

        void SubmitWithLinks(bool gotoControllerUrl, bool gotoProvider = false);

        void ServiceResponse(IConfiguratorManager configurationManager);

        void PlapResponse(IConfiguratorManager configurationManager);

        List<ErrorMessage> GetErrorMessages();
    }
}
