/*
 * Adapts an IPipeStream to the byte-oriented ICommunication used by higher layers. A byte already
 * consumed from the pipe before construction can be passed in, and the first Read returns it, so
 * no input is lost. Stream failures in Send and Read surface as IOException. A failed Read also
 * disposes this object, which raises OnDisconnected.
 */
using System;
using System.IO;
using Windows.Shared.Pipe.Interfaces;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Windows.Shared.Pipe
{
    public class PipeCommunication : ICommunication
    {
        private readonly IPipeStream _pipeStream;
        private readonly string _debugName;
        /// <summary>
        /// Holds the byte read before construction; the first Read returns it and clears it.
        /// </summary>
        private byte? _firstReadByte;

        public delegate void DisconnectedDelegate();

        public event DisconnectedDelegate OnDisconnected;

        public PipeCommunication(IPipeStream pipeStream, string debugName = "pipeCommunication", byte? firstReadByte = null)
        {
            _pipeStream = pipeStream;
            _debugName = debugName;
            _firstReadByte = firstReadByte;
        }

        public void Dispose()
        {
            _pipeStream.Dispose();
            // Raised after the stream is disposed, both on an explicit Dispose and on a failed
            // Read.
            OnDisconnected?.Invoke();
        }

        public void Send(byte[] data)
        {
            try
            {
                _pipeStream.Write(data, 0, data.Length);
            }
            catch(Exception e) when (e is ObjectDisposedException || e is IOException)
            {
                Log.Error($"Connection failed on '{_debugName}' with reason {e.Message}");
                // Callers see only IOException for these two failures; other exception types from
                // Write pass through unchanged.
                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            // The pending byte is returned alone, as a one-byte array, before any pipe read
            // happens.
            if (_firstReadByte.HasValue)
            {
                var firstByte = _firstReadByte.Value;
                _firstReadByte = null;
                return new[] {firstByte};
            }
            
            // Each call returns at most 16384 bytes, so a 20000-byte message may arrive as 16384
            // and then 3616 bytes.
            var buffer = new byte[16384];
            try
            {
                var length = _pipeStream.Read(buffer, 0, buffer.Length);
                Log.Trace($"Has read some bytes in '{_debugName}'");
                
                // A zero-length read counts as a lost connection, the same as the swallowed
                // exceptions below.
                if (length > 0)
                {
                    var data = new byte[length];
                    Array.Copy(buffer, data, length);
                    return data;
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is IOException)
            {
            }

            Log.Debug($"Read pipe '{_debugName}': Connection failed");
            Dispose();
            throw new IOException("Connection lost.");
        }

        public void Connect(string ipAddress = null)
        {
        }

        public void Impersonate(ImpersonateScope scope)
        {
            try
            {
                _pipeStream.Impersonate(scope);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Log.Error($"Unable to impersonate on pipe '{_debugName}' because of '{e.Message}'");
                // Callers see these failures only as InvalidOperationException, carrying the
                // original message.
                throw new InvalidOperationException(e.Message);
            }
        }
    }
}
