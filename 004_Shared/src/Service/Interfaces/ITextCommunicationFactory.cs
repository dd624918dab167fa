using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Opens a new text-message connection on each call.
    /// </summary>
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }
}
