/*
 * Disposable contract for sending and reading messages as strings.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunication : IDisposable
    {
        void SendMessage(string message);

        string ReadMessage();
    }
}
