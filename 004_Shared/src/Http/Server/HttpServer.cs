/*
 * Answers HTTP on connections from a TcpSocketListener. The constructor registers Serve as the
 * handler for each opened connection, and Start and Dispose pass through to the listener. Serve
 * reads one request, gets a response from the executor, sends it, and disposes the connection on
 * every path.
 */
using System;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Server.Interfaces;
using Shared.Openssl.Server;

namespace Shared.Http.Server
{
    /// <summary>
    /// A local HTTP server on a loopback port: each connection carries one request, which the
    /// executor answers. A request that cannot be read gets 400, an executor failure 500.
    /// </summary>
    public class HttpServer : IDisposable
    {
        private readonly TcpSocketListener _listener;
        private readonly IHttpExecutor _executor;

        public HttpServer(int port, IHttpExecutor executor)
        {
            _executor = executor;
            _listener = new TcpSocketListener(port, "HttpServer", false);
            _listener.OnConnectionOpen += Serve;
        }

        public void Start()
        {
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Dispose();
        }

        private void Serve(ICommunication communication)
        {
            // Disposes the connection on every path, including the early return when the request
            // is lost.
            using (communication)
            {
                HttpResponse response;
                try
                {
                    // Reading and executing share this try, so a FormatException from the executor
                    // also yields 400.
                    response = _executor.Request(new HttpRequestReader(communication).ReadRequest());
                }
                catch (IOException e)
                {
                    // No answer is sent for an IOException from either reading or executing; the
                    // connection is only disposed.
                    Log.Debug($"HTTP connection lost before the request was read: {e.Message}");
                    return;
                }
                catch (FormatException e)
                {
                    // The exception message becomes the 400 body.
                    response = new HttpResponse(HttpStatusCodes.BadRequestError, e.Message);
                }
                catch (Exception e)
                {
                    Log.Error($"HTTP request failed: {e}");
                    // The body stays empty, so exception details go only to the log.
                    response = new HttpResponse(HttpStatusCodes.InternalServerError, "");
                }

                try
                {
                    communication.Send(response.ToBytes());
                }
                catch (IOException e)
                {
                    // A failed send is only logged, and the connection is still disposed.
                    Log.Debug($"HTTP response could not be sent: {e.Message}");
                }
            }
        }
    }
}
