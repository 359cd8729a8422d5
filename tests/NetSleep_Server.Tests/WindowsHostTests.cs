/*
 * Sends each command that reaches Windows, signed with a fresh token, and checks three things.
 * These are the OK reply, the service's log line, and the line the stubs print on the service's
 * standard output.
 */
using Xunit;

namespace NetSleep_Server.Tests
{
    /// <summary>The commands that reach Windows, answered here by the stand-ins in stubs/.</summary>
    public class WindowsHostTests
    {
        /// <summary>
        /// Both Eventually checks match substrings of all the text so far, so lines from earlier
        /// commands stay visible to later calls.
        /// </summary>
        static void AssertRuns(RunningService service, string command, string logLine, string stubLine)
        {
            Assert.Equal("OK: " + command, service.Command(command));
            RunningService.Eventually(() => service.Log, logLine);
            RunningService.Eventually(() => service.Output, stubLine);
        }

        [Fact]
        public void MessageIsSentToTheConsoleSession()
        {
            using var service = new RunningService().Ready();
            // The expected line is the stub's record of the message call, matched anywhere within
            // the captured output.
            AssertRuns(service, "MESSAGE:hello", "Showing message received: hello", "WTSSendMessage 1 Message from Client - NetSleep (30): hello (5)");
        }

        [Fact]
        public void LockDisconnectsTheConsoleSession()
        {
            using var service = new RunningService().Ready();
            AssertRuns(service, "LOCK", "Locking active user session.", "WTSDisconnectSession 1");
        }

        [Fact]
        public void LogoffLogsTheConsoleSessionOff()
        {
            using var service = new RunningService().Ready();
            AssertRuns(service, "LOGOFF", "Logging off user session.", "WTSLogoffSession 1");
        }

        [Fact]
        public void PowerCommandsStartWindowsPrograms()
        {
            using var service = new RunningService().Ready();
            // All four commands run in one service, and each gets its own token through Command.
            AssertRuns(service, "SHUTDOWN", "Shutting down.", "shutdown -s -t 0");
            AssertRuns(service, "RESTART", "Restarting.", "shutdown -r -t 0");
            AssertRuns(service, "HIBERNATE", "Hibernating.", "shutdown -h");
            AssertRuns(service, "SLEEP", "Putting computer to sleep.", "powershell -Command Add-Type -AssemblyName System.Windows.Forms; [System.Windows.Forms.Application]::SetSuspendState('Suspend', $false, $false)");
        }

        [Fact]
        public void ExitStopsTheServiceAndTheProcess()
        {
            using var service = new RunningService().Ready();
            // EXIT sends no reply, so Send waits out its two-second timeout and returns null.
            Assert.Null(service.Command("EXIT"));
            Assert.True(service.Process.WaitForExit(30000));
            // A zero exit code together with the net stop line shows that the service stopped
            // itself.
            Assert.Equal(0, service.Process.ExitCode);
            RunningService.Eventually(() => service.Log, "Exiting service.");
            RunningService.Eventually(() => service.Output, "net stop NetSleepServerService");
            RunningService.Eventually(() => service.Log, "Service stopping");
        }
    }
}
