using System;
using System.IO;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Network
{
    /// <summary>
    /// A connected TCP socket as a byte connection. Reads block until data arrives; a closed
    /// connection surfaces as IOException.
    /// </summary>
    public class TcpSocketCommunication : ICommunication
    {
        private const int BufferSize = 16384;
        private readonly Socket _socket;
        private readonly NetworkStream _stream;

        public TcpSocketCommunication(Socket socket)
        {
            _socket = socket;
            _stream = new NetworkStream(socket, true);
        }

        public void Send(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        public byte[] Read(int extraTimeout = 0)
        {
            var buffer = new byte[BufferSize];
            var count = _stream.Read(buffer, 0, buffer.Length);
            if (count == 0)
            {
                throw new IOException("The connection was closed by the peer.");
            }

            Array.Resize(ref buffer, count);
            return buffer;
        }

        /// <summary>
        /// An accepted socket is connected already.
        /// </summary>
        public void Connect(string ipAddress = null)
        {
            if (!_socket.Connected)
            {
                throw new IOException("The connection is closed.");
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
