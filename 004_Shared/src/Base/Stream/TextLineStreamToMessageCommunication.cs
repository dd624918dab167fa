using System;
using System.Collections.Generic;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Frames text messages on a byte connection as UTF-8 lines ending in '\n'; a '\r' before it
    /// is dropped.
    /// </summary>
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        private readonly List<byte> _buffer = new List<byte>();

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void Dispose()
        {
            _communication.Dispose();
        }

        public void SendMessage(string message)
        {
            _communication.Send(Encoding.UTF8.GetBytes(message + "\n"));
        }

        /// <summary>
        /// Blocks until a whole line has arrived. A lost connection surfaces as the IOException of
        /// the underlying Read.
        /// </summary>
        public string ReadMessage()
        {
            int end;
            while ((end = _buffer.IndexOf((byte) '\n')) < 0)
            {
                _buffer.AddRange(_communication.Read());
            }

            var line = _buffer.GetRange(0, end).ToArray();
            _buffer.RemoveRange(0, end + 1);
            return Encoding.UTF8.GetString(line).TrimEnd('\r');
        }
    }
}
