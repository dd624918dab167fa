namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A gateway notice about a token: which one, and the seconds left before it stops being
    /// usable.
    /// </summary>
    public interface ITokenAction : IControlChannelAction
    {
        string TokenId { get; }
        int TimeLeft { get; }
    }
}
