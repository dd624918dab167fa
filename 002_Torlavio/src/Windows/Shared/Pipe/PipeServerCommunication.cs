/*
 * Presents the shared NamedPipeServerStream as an IPipeStream for the currently connected client.
 * Stream failures, including a read of zero bytes, surface as IOException. Dispose only
 * disconnects the client and leaves the stream open, so PipeServer's loop can accept the next
 * client on it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Windows.Shared.Pipe.Interfaces;
using Shared.Debug;

namespace Windows.Shared.Pipe
{
    internal class PipeServerCommunication : IPipeStream
    {
        private readonly NamedPipeServerStream _serverStream;

        public PipeServerCommunication(NamedPipeServerStream serverStream)
        {
            _serverStream = serverStream;
        }

        public void Dispose()
        {
            try
            {
                // Locked with PipeServer's poll, which must not see a half-done Disconnect.
                lock (_serverStream)
                {
                    // Disconnect is only called while a client is connected; the lock keeps this
                    // check and the call together, so PipeServer's poll never sees the state
                    // between them.
                    if (_serverStream.IsConnected)
                    {
                        _serverStream.Disconnect();
                    }
                }
            }
            catch (InvalidOperationException e) // Swallow if failing to disconnect
            {
                Log.Warn($"Disconnecting failed '{e.Message}'");
            }
        }

        public void Write(byte[] data, int offset, int length)
        {
            try
            {
                _serverStream.Write(data, offset, length);
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            try
            {
                var count = _serverStream.Read(buffer, offset, length);
                // End of stream means the client has gone, so it is reported as a failure instead
                // of a zero count.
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
            Log.Debug("Running impersonation on client stream");
            // The scope runs while the thread impersonates the connected client.
            _serverStream.RunAsClient(new PipeStreamImpersonationWorker(scope));
        }
    }
}
