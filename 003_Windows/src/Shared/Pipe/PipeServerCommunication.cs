/*
 * Wraps an already-connected NamedPipeServerStream as an IPipeStream. Read, Write and Dispose all
 * go straight to that one stream. Every kind of failure surfaces to callers as IOException, so
 * they can treat a lost client the same way each time. Impersonate runs a callback under the
 * client's identity.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
	/// <summary>
	/// Reference to a named pipe stream that has already been accepted for a connection.
	/// </summary>
	internal class PipeServerCommunication : IPipeStream
	{
		private readonly NamedPipeServerStream _serverStream;


		public PipeServerCommunication(NamedPipeServerStream serverStream)
		{
			_serverStream = serverStream;
		}


		/// <summary>
		/// Disconnect is called only while a client is still attached. An InvalidOperationException
		/// from a pipe that is already broken is logged rather than thrown, so Dispose never throws
		/// it.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (_serverStream.IsConnected)
				{
					_serverStream.Disconnect();
				}
			}
			catch (InvalidOperationException exception)
			{
				Log.Warn($"Disconnecting failed '{exception.Message}'");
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

				// A zero-byte read means the client closed its end. It is reported as an
				// IOException so callers never loop on an endless stream of empty reads.
				if (count == 0)
				{
					throw new IOException("Connection failed.");
				}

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
			// The scope runs while the calling thread impersonates the connected pipe client. Any
			// code inside it sees the client's identity rather than the server's.
			_serverStream.RunAsClient(new PipeStreamImpersonationWorker(scope.Invoke));
		}
	}
}
