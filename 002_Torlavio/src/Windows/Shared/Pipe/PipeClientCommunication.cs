/*
 * Wraps an already connected client pipe stream as IPipeStream and owns it, because Dispose
 * disposes it. Read and Write report every connection problem as IOException, so callers handle
 * one exception type for a broken link.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Adapts a connected NamedPipeClientStream to IPipeStream. The client side cannot
    /// impersonate.
    /// </summary>
    internal class PipeClientCommunication : IPipeStream
    {
        private readonly NamedPipeClientStream _clientStream;

        public PipeClientCommunication(NamedPipeClientStream clientStream)
        {
            _clientStream = clientStream;
        }

        public void Dispose()
        {
            _clientStream.Dispose();
        }

        public void Write(byte[] data, int offset, int length)
        {
            try
            {
                _clientStream.Write(data, offset, length);
            }
            catch (InvalidOperationException)
            {
                // A pipe that is not connected throws InvalidOperationException; it is reported
                // like any other broken connection.
                throw new IOException("Connection failed.");
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            try
            {
                var count = _clientStream.Read(buffer, offset, length);
                // Zero bytes means the server closed its end. It becomes an error so callers never
                // loop on an empty read.
                if (count == 0) throw new IOException("Connection failed.");
                return count;
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public void Impersonate(ImpersonateScope scope)
        {
            // Always throws; only the server end of a pipe can impersonate the other side.
            throw new InvalidOperationException("A pipe client cannot impersonate.");
        }
    }
}
