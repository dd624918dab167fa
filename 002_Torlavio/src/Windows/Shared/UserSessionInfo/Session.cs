/*
 * Answers session questions through kernel32 and wtsapi32. GetUser and IsSessionActive both go
 * through Query, which asks WTSQuerySessionInformation about one info class on the local server,
 * reads the returned buffer with a function the caller supplies, and always frees the buffer
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Windows.Shared.UserSessionInfo
{
    /// <summary>
    /// Queries about Windows sessions (wtsapi32). Off Windows there is one session, the one this
    /// process runs in, and it is always active.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// WTS connect state for an active session, and the WTS_INFO_CLASS values passed to Query.
        /// </summary>
        private const int WtsActive = 0;
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;
        private const int WtsConnectState = 8;

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static int GetActiveConsoleSessionId()
        {
            // On Windows this is the console session, which can differ from this process's
            // session; elsewhere it is the process's own session.
            return IsWindows ? (int)WTSGetActiveConsoleSessionId() : Process.GetCurrentProcess().SessionId;
        }

        public static bool IsSessionActive(int sessionId)
        {
            if (!IsWindows)
            {
                return true;
            }

            // The connect state comes back as a 32-bit integer at the start of the buffer.
            var state = Query(sessionId, WtsConnectState, buffer => Marshal.ReadInt32(buffer));
            return state == WtsActive;
        }

        /// <summary>
        /// The user signed in to the session, or null when the query fails (Windows only).
        /// </summary>
        public static WindowsUser GetUser(int sessionId)
        {
            var name = Query(sessionId, WtsUserName, Marshal.PtrToStringUni);
            var domain = Query(sessionId, WtsDomainName, Marshal.PtrToStringUni);
            // An empty name or a failed name query gives null; the domain can still be null when a
            // user is returned.
            return string.IsNullOrEmpty(name) ? null : new WindowsUser(name, domain);
        }

        private static T Query<T>(int sessionId, int infoClass, Func<IntPtr, T> read)
        {
            // IntPtr.Zero selects the local server. On failure no buffer was handed out, so
            // default(T) is returned without freeing anything.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                return default(T);
            }

            try
            {
                return read(buffer);
            }
            finally
            {
                // Runs even when read throws; the managed string made by Marshal.PtrToStringUni
                // outlives the freed buffer.
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);
    }
}
