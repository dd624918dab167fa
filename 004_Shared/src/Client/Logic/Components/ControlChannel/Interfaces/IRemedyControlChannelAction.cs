using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A gateway prompt for the user. ActionIdentifier ties the answer to the gateway's request.
    /// </summary>
    public interface IRemedyControlChannelAction : IControlChannelAction, IConsumable
    {
        string Message { get; }
        string ActionIdentifier { get; }
    }
}
