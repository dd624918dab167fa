/*
 * Contract for exchanging byte arrays as messages rather than as raw stream data.
 */
namespace Shared.Base.Stream.Interfaces
{
    public interface IMessageCommunication
    {
        byte[] ReadMessage();
        void SendMessage(byte[] data);
    }
}
