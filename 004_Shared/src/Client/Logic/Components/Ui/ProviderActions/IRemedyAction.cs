using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A prompt that settles a gateway's demand while signed in, such as a one-time password.
    /// </summary>
    public interface IRemedyAction : IAction
    {
        ErrorMessage ErrorMessage { get; set; }
        string Message { get; set; }
        bool Processing { get; set; }
        bool ShowSuccessfulCheck { get; set; }

        event System.Action OnUserInput;
        event System.Action OnCancel;
    }
}
