using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Shared.Debug;
using Windows.Shared.Interfaces;
using Windows.Shared.UserSessionInfo;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Where no service control manager reports session changes, reads them as text lines from
    /// the pipe "evsatix.sessions": "logon DOMAIN\name" or "logoff DOMAIN\name", one per line.
    /// Each notice is handed to the consumer in turn, on the listener's own thread.
    /// </summary>
    internal class SessionNoticeListener : IDisposable
    {
        public const string PipeName = "evsatix.sessions";

        private readonly ISessionChangeConsumer _consumer;
        private volatile bool _stopped;
        private NamedPipeServerStream _pipe;

        public SessionNoticeListener(ISessionChangeConsumer consumer)
        {
            _consumer = consumer;
            new Thread(Listen) { IsBackground = true, Name = "Session notices" }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _pipe?.Dispose();
        }

        /// <summary>
        /// One server stream serves every notifier in turn, so a notifier that connects while the
        /// previous one is read waits instead of being dropped.
        /// </summary>
        private void Listen()
        {
            try
            {
                using (_pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                {
                    while (!_stopped)
                    {
                        _pipe.WaitForConnection();
                        var reader = new StreamReader(_pipe);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Handle(line.Trim());
                        }

                        _pipe.Disconnect();
                    }
                }
            }
            catch (Exception e) when (!_stopped)
            {
                Log.Error($"Session notices are no longer read: '{e.Message}'");
            }
            catch (Exception)
            {
                // Disposed while waiting.
            }
        }

        private void Handle(string notice)
        {
            var parts = notice.Split(new[] { ' ' }, 2);
            var user = parts.Length == 2 ? ParseUser(parts[1].Trim()) : null;
            Log.Info($"Session notice '{notice}'");
            try
            {
                switch (user == null ? null : parts[0].ToLowerInvariant())
                {
                    case "logon":
                        _consumer.NewSessionUser(user);
                        break;
                    case "logoff":
                        _consumer.RemovedSessionUser(user);
                        break;
                    default:
                        Log.Warn($"Unknown session notice '{notice}'; expected 'logon DOMAIN\\name' or 'logoff DOMAIN\\name'");
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Session notice '{notice}' failed: {e}");
            }
        }

        /// <summary>
        /// "DOMAIN\name"; a name without a domain belongs to this machine's domain.
        /// </summary>
        private static WindowsUser ParseUser(string user)
        {
            var separator = user.LastIndexOf('\\');
            return separator < 0
                ? new WindowsUser(user, Environment.UserDomainName)
                : new WindowsUser(user.Substring(separator + 1), user.Substring(0, separator));
        }
    }
}
