using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NetSleep_Server
{
    public static class ServiceSessionManager
    {
        // Native method to disconnect a session
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

        // Native method to logoff a session
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

        // Native method to get the current active console session ID
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WTSGetActiveConsoleSessionId();

        // Special handle for the current server (like specifying "current server")
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// Logoff the currently active user session.
        /// </summary>
        public static bool LogoffActiveUserSession()
        {
            try
            {
                // Get the session ID of the active console session
                int sessionId = WTSGetActiveConsoleSessionId();
                // -1 means no session is attached to the physical console, so there is nothing to
                // act on.
                if (sessionId == -1)
                    return false;

                // Pass both handle and session ID to WTSLogoffSession
                return WTSLogoffSession(WTS_CURRENT_SERVER_HANDLE, sessionId, false);
            }
            catch (Exception ex)
            {
                string logSource = "NetSleepServerService";
                // Creating an event source requires administrative rights, which the service
                // account is expected to have.
                if (!EventLog.SourceExists(logSource))
                {
                    EventLog.CreateEventSource(logSource, "Application");
                }
                EventLog.WriteEntry(logSource, "Logoff failure: " + ex.Message, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Lock the currently active user session.
        /// </summary>
        public static bool LockActiveUserSession()
        {
            try
            {
                // Get the session ID of the active console session
                int sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == -1)
                    return false;

                // Pass both handle and session ID to WTSDisconnectSession
                return WTSDisconnectSession(WTS_CURRENT_SERVER_HANDLE, sessionId, false);
            }
            catch (Exception ex)
            {
                string logSource = "NetSleepServerService";
                if (!EventLog.SourceExists(logSource))
                {
                    EventLog.CreateEventSource(logSource, "Application");
                }
                EventLog.WriteEntry(logSource, "Lock failure: " + ex.Message, EventLogEntryType.Error);
                return false;
            }
        }
    }
}
