/*
 * Builds PipeServer instances over a single-instance, byte-mode, duplex named pipe whose access is
 * limited by the given rules. The rules are applied only on Windows NT platforms; elsewhere the
 * pipe is created without a security descriptor. A server can be returned unstarted, so callers
 * can subscribe to OnConnectionOpen before any client is accepted.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Windows.Shared.Pipe
{
    internal class PipeServerFactory : IServiceServerCommunicationFactory
    {
        /// <summary>
        /// Grants the built-in Administrators group full control; each access builds a new rule
        /// object.
        /// </summary>
        public static PipeAccessRule AdminAccessRule =>
            new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow);

        /// <summary>
        /// Grants interactively logged-on users read and write access; PipeServiceListener uses
        /// this rule.
        /// </summary>
        public static PipeAccessRule UserAccessRule =>
            new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow);

        private readonly string _pipeName;
        private readonly List<PipeAccessRule> _accessRules;
        private readonly bool _asynchronous;
        private readonly string _allowedUser;
        private readonly string _debugName;

        /// <summary>
        /// Convenience overload that wraps a single rule in a list.
        /// </summary>
        public PipeServerFactory(string pipeName, PipeAccessRule accessRule, string debugName = "pipeServer", bool asynchronous = true, string allowedUser = null) : this(pipeName, new List<PipeAccessRule>() {accessRule}, debugName, asynchronous, allowedUser)
        {
        }

        public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules, string debugName = "pipeServer", bool asynchronous = true, string allowedUser = null)
        {
            _pipeName = pipeName;
            _accessRules = accessRules;
            _asynchronous = asynchronous;
            _allowedUser = allowedUser;
            _debugName = debugName;
        }

        public ICommunicationServer Create(bool start = true)
        {
            var pipeSecurity = new PipeSecurity();
            foreach (var rule in _accessRules)
            {
                pipeSecurity.AddAccessRule(rule);
            }

            var pipeOptions = _asynchronous ? PipeOptions.Asynchronous : PipeOptions.None;
            // Allowing at most one server instance means only one client can be connected at a
            // time. The in and out buffers are 16384 bytes, the same size as PipeCommunication's
            // read buffer.
            var server = new PipeServer(new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, pipeOptions, 
                16384,
                16384,
                System.Environment.OSVersion.Platform == System.PlatformID.Win32NT ? pipeSecurity : null), _debugName, _allowedUser);


            Log.Debug($"Creating PipeServer with name '{_pipeName}'");
            if (start)
            {
                server.Start();
            }

            return server;
        }
    }
}
