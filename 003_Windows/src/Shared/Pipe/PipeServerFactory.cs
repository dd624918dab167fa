/*
 * Builds named-pipe servers from a fixed name, a set of access rules, a sync or async mode, a
 * debug name and an optional allowed user. Each call to Create produces a fresh PipeServer over a
 * new NamedPipeServerStream. The ACL applied to that stream is made up only of the rules given to
 * the constructor. The caller decides whether the server starts at once or is started later.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Pipe
{
	internal class PipeServerFactory : IServiceServerCommunicationFactory
	{
		private readonly string _pipeName;
		private readonly List<PipeAccessRule> _accessRules;
		private readonly bool _asynchronous;
		private readonly string _debugName;
		private readonly string _allowedUser;


		/// <summary>
		/// Grants the built-in Administrators group full control of the pipe.
		/// </summary>
		public static PipeAccessRule AdminAccessRule
		{
			get
			{
				var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
				return new PipeAccessRule(adminSid, PipeAccessRights.FullControl, AccessControlType.Allow);
			}
		}

		/// <summary>
		/// Grants interactively logged-on users read and write access only, with no right to change
		/// the pipe's security.
		/// </summary>
		public static PipeAccessRule UserAccessRule
		{
			get
			{
				var userSid = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
				return new PipeAccessRule(userSid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
			}
		}


		public PipeServerFactory(string pipeName, PipeAccessRule accessRule, string debugName = "pipeServer",
			bool asynchronous = true, string allowedUser = null)
			: this(pipeName, new List<PipeAccessRule>() { accessRule }, debugName, asynchronous, allowedUser)
		{
		}

		public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules, string debugName = "pipeServer",
			bool asynchronous = true, string allowedUser = null)
		{
			_pipeName = pipeName;
			_accessRules = accessRules;
			_asynchronous = asynchronous;
			_allowedUser = allowedUser;
			_debugName = debugName;
		}


		public ICommunicationServer Create(bool start = true)
		{
			// The pipe's ACL is built only from the supplied rules. A list with only
			// UserAccessRule therefore leaves administrators without an explicit grant.
			var pipeSecurity = new PipeSecurity();

			foreach (var pipeAccessRule in _accessRules)
			{
				pipeSecurity.AddAccessRule(pipeAccessRule);
			}

			var options = _asynchronous ? PipeOptions.Asynchronous : PipeOptions.None;

			// Creates a single-instance (maxInstances 1) byte-mode duplex pipe with 16384-byte
			// input and output buffers. Only one client can be attached to this stream at a time.
			var pipeServer = new PipeServer(new NamedPipeServerStream(
				_pipeName,
				PipeDirection.InOut,
				1,
				PipeTransmissionMode.Byte,
				options,
				16384,
				16384,
				pipeSecurity
			), _debugName, _allowedUser);

			Log.Debug($"Creating PipeServer with name '{_pipeName}'");

			// Passing false lets the caller attach event handlers before any connection can
			// arrive, then call Start itself.
			if (start)
			{
				pipeServer.Start();
			}

			return pipeServer;
		}
	}
}
