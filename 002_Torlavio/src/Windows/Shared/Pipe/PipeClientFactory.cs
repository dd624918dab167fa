using System.IO.Pipes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Opens a new connection to a local named pipe for each call, framed as text lines.
    /// Connecting throws TimeoutException when no server answers in time.
    /// </summary>
    public class PipeClientFactory : ITextCommunicationFactory
    {
        private readonly string _pipeName;
        private readonly int _connectionTimeout;

        public PipeClientFactory(string pipeName, int connectionTimeout)
        {
            _pipeName = pipeName;
            _connectionTimeout = connectionTimeout;
        }

        public ITextMessageCommunication Create()
        {
            Log.Debug($"Connecting to pipe '{_pipeName}'");
            var stream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            try
            {
                stream.Connect(_connectionTimeout * 1000);
            }
            catch
            {
                stream.Dispose();
                throw;
            }

            return new TextLineStreamToMessageCommunication(new PipeCommunication(new PipeClientCommunication(stream), _pipeName));
        }
    }
}
