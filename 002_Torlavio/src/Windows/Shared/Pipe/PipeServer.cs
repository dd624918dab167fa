/*
 * Accepts clients on a single named pipe instance, one at a time, on a long-running worker thread.
 * Each client is optionally checked against an allowed account. It is then wrapped as a
 * PipeCommunication over a PipeServerCommunication and handed to OnConnectionOpen subscribers on
 * the worker thread. The worker then polls until that client disconnects before waiting for the
 * next one; PipeServerCommunication shares the same stream and lock. Start must be called before
 * Dispose, which cancels the loop, closes the stream and blocks until the worker ends.
 */
using System;
using System.IO.Pipes;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Windows.Shared.Pipe
{
    internal class PipeServer : ICommunicationServer
    {
        /// <summary>
        /// Milliseconds to wait for the client identity lookup; after that the user is treated as
        /// unknown.
        /// </summary>
        private const int CheckUserTimeout = 5000;
        private readonly string _debugName;
        private readonly string _allowedUser;
        private readonly NamedPipeServerStream _pipeServer;
        private LongThreadHandle _workerTask;
        /// <summary>
        /// Cancelled only by Dispose; the loop checks it on each pass and after each error.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        
        public event ConnectionOpenDelegate OnConnectionOpen;
            
        public PipeServer(NamedPipeServerStream serverStream, string debugName, string allowedUser = null)
        {
            Log.Debug("Creating pipe server");
            _debugName = debugName;
            _allowedUser = allowedUser;
            _pipeServer = serverStream;
        }

        public void Dispose()
        {
            Log.Debug($"Disposing PipeServer '{_debugName}' ending");
            // Cancelling before closing the stream matters: an error the worker then gets from the
            // closed stream hits the cancellation check in the catch and ends the loop instead of
            // retrying.
            _cancellationTokenSource.Cancel();
            _pipeServer.Dispose();
            Log.Debug($"Waiting for task to end");
            _workerTask.Wait();
            Log.Debug($"Task ended");
        }

        public void Start()
        {
            Log.Info($"Starting PipeServer '{_debugName}'");
            _workerTask = LongThread.Run(() =>
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // While a client holds the single pipe instance, no new connection can be
                    // accepted, so the loop polls once per second until it disconnects.
                    // Locked with PipeServerCommunication.Dispose: Mono's Disconnect reports the
                    // stream disconnected before it has closed the connection's handle.
                    bool connected;
                    lock (_pipeServer) connected = _pipeServer.IsConnected;
                    if (connected)
                    {
                        Log.Trace($"PipeServer '{_debugName}' is connected, will try again in 1sec");
                        Thread.Sleep(1000);
                        continue;
                    }

                    try
                    {
                        Log.Trace($"Wait for new connection in '{_debugName}'");
                        // Blocks until a client connects or the stream fails.
                        _pipeServer.WaitForConnection();
                        Log.Debug($"Got connection in '{_debugName}'");
                        // With an allowed user set, this reads one byte from the client; the byte
                        // is passed on so the first Read still returns it.
                        if (!CheckIfValidUser(_allowedUser, out var firstReadByte))
                        {
                            if (_pipeServer.IsConnected)
                            {
                                _pipeServer?.Disconnect();
                            }
                            // A rejected user is dropped and the allowed one can still connect.
                            Log.Warn($"User not allowed to connect to pipe '{_debugName}'");
                            continue;
                        }
                            
                        // This wraps the same server stream, so disposing the communication only
                        // disconnects the client, and the loop can accept again.
                        var communication = new PipeCommunication(new PipeServerCommunication(_pipeServer), _debugName, firstReadByte);
                        // Subscribers run on this worker thread; the loop resumes polling only
                        // after they return.
                        OnConnectionOpen?.Invoke(communication);
                    }
                    catch (Exception exception)
                    {
                        Log.Warn($"Pipe error occurred in '{_debugName}'. Error: {exception.GetType().Name} - '{exception.Message}'");
                        // Only Dispose ends the worker. After any other error the client, if any,
                        // is dropped and the next one is awaited.
                        if (_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            lock (_pipeServer) _pipeServer.Disconnect();
                        }
                        catch (InvalidOperationException)
                        {
                            // No client was connected.
                        }
                    }
                }
                Log.Debug($"PipeServer '{_debugName}' ending");
            }, $"{_debugName} PipeServerWorker");
        }

        private bool CheckIfValidUser(string allowedUser, out byte? firstReadByte)
        {
            // Without an allowed user every client passes, and nothing is read from the pipe.
            if (allowedUser == null)
            {
                firstReadByte = null;
                return true;
            }

            //FIRST READ A ByTE
            firstReadByte = (byte)_pipeServer.ReadByte();
            
            //THEN GET USER
            WindowsIdentity identity = null;
            var resetEvent = new AutoResetEvent(false);
            // Impersonating a pipe client requires that data has first been read from it, which
            // the byte above provides; the callback captures the client's identity.
            _pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                identity = WindowsIdentity.GetCurrent();
                resetEvent.Set();
            }));

            // If the callback has not run within CheckUserTimeout, identity stays null and the
            // comparison below fails, rejecting the client.
            resetEvent.WaitOne(CheckUserTimeout);
            // Mono names the client's Unix account without a domain: an account of this machine.
            var name = identity?.Name;
            if (name != null && !name.Contains("\\"))
            {
                name = Environment.UserDomainName + "\\" + name;
            }

            // The comparison is case-insensitive under the current culture; a null name never
            // equals a non-null allowedUser.
            return string.Equals(allowedUser, name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
