/*
 * Decides whether this process should be active in the current Windows session. It always should
 * unless it runs as a normal desktop app; in that case it should run only in the active console
 * session, or when that session is not active.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Shared.Client.App.Interfaces;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Shared.UserSessionInfo;
using Shared.Debug;

namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    public class UserPlatformTools : IPlatformTools
    {
        private readonly bool _isNormalDesktopApp;
        private readonly int _processSessionId;
        /// <summary>
        /// Starts true, so a log line is written only when the computed result changes.
        /// </summary>
        private bool _current = true;

        public UserPlatformTools()
        {
            // Read once at construction; any nonzero registry value marks a normal desktop app.
            _isNormalDesktopApp = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationNormalDesktop, RegistryView.Default) != 0;
            _processSessionId = Process.GetCurrentProcess().SessionId;
            Log.Info(string.Format("Is normal desktop app: {0}, Process Session ID: {1}", _isNormalDesktopApp, _processSessionId));
        }

        public bool ShouldIBeRunning {
            get {
                var activeSessionId = Session.GetActiveConsoleSessionId();
                var result = !_isNormalDesktopApp ||
                             activeSessionId == _processSessionId ||
                             !Session.IsSessionActive(activeSessionId);
                if (result != _current)
                {
                    _current = result;
                    Log.Info("Active Session: " + _current);
                }
                return result;
            }
        }
    }
}
