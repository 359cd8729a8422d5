/*
 * Each test starts its own service and waits for Ready. It then checks token handout, signed
 * command handling, password changes and start and stop behaviour through UDP replies, the log and
 * Config.ini.
 */
using System;
using System.IO;
using Xunit;

namespace NetSleep_Server.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartListensAndHandsOutTokens()
        {
            using var service = new RunningService().Ready();
            RunningService.Eventually(() => service.Log, "Service started");
            string reply = service.Send("GET_TOKEN")!;
            Assert.StartsWith("TOKEN:", reply);
            Assert.True(Guid.TryParse(reply.Substring("TOKEN:".Length), out _));
        }

        [Fact]
        public void StartWithoutConfigExitsWithMinusOne()
        {
            using var service = new RunningService(withConfig: false);
            Assert.True(service.Process.WaitForExit(30000));
            // The asserted 255 is an exit code of -1 seen through the low eight bits the system
            // keeps.
            Assert.Equal(255, service.Process.ExitCode);
            // Without a config there is no LogFileLocation, so this message is read from
            // NetSleepLog.log in the copied folder.
            Assert.Contains("Config file not found", File.ReadAllText(Path.Combine(service.Folder, "NetSleepLog.log")));
        }

        [Fact]
        public void TerminateStopsTheService()
        {
            using var service = new RunningService().Ready();
            service.Terminate();
            RunningService.Eventually(() => service.Log, "Service stopping");
        }

        [Fact]
        public void MoreThanAHundredTokensMakeTheServerBusy()
        {
            using var service = new RunningService().Ready();
            // Ready's PING creates no token, so these 101 requests all succeed and the 102nd is
            // refused.
            for (int i = 0; i < 101; i++)
                Assert.StartsWith("TOKEN:", service.Send("GET_TOKEN"));
            Assert.Equal("ERROR: Server busy.", service.Send("GET_TOKEN"));
        }

        [Fact]
        public void CommandsNeedAFreshTokenAndTheRightHmac()
        {
            using var service = new RunningService().Ready();
            // A datagram without the HMAC part gets a plain ERROR.
            Assert.Equal("ERROR", service.Send("NOOP|token"));
            // The HMAC is keyed correctly here, so this reply shows that an unknown token is
            // refused.
            Assert.Equal("TOKEN INVALID OR EXPIRED", service.Send(service.Signed("NOOP", "unknown")));
            Assert.Equal("AUTHENTICATION FAILED", service.Command("NOOP", "wrong"));

            string used = service.Signed("NOOP", service.Token());
            Assert.Equal("OK: NOOP", service.Send(used));
            // Replaying the same datagram fails, so a token works once.
            Assert.Equal("TOKEN INVALID OR EXPIRED", service.Send(used));

            // This second service runs on its own port with no Password line, and even an HMAC
            // keyed with an empty string fails.
            using var unset = new RunningService(password: null).Ready();
            Assert.Equal("AUTHENTICATION FAILED", unset.Command("NOOP", ""));
        }

        [Fact]
        public void ChangePassRewritesConfigAndSwapsThePassword()
        {
            using var service = new RunningService().Ready();
            string before = File.ReadAllText(service.ConfigPath);
            // An empty new password is rejected and the file is left unchanged.
            Assert.Equal("ERROR", service.Command("CHANGEPASS:"));
            Assert.Equal(before, File.ReadAllText(service.ConfigPath));

            Assert.Equal("OK: CHANGEPASS:newpass", service.Command("CHANGEPASS:newpass"));
            // The rewritten file adds TimeoutMilliSecond=5000 and keeps this line order.
            Assert.Equal(new[] { "Password=newpass", $"Port={service.Port}", "TimeoutMilliSecond=5000", $"LogFileLocation={service.LogPath}" },
                File.ReadAllLines(service.ConfigPath));
            Assert.Equal("AUTHENTICATION FAILED", service.Command("NOOP"));
            Assert.Equal("OK: NOOP", service.Command("NOOP", "newpass"));
        }
    }
}
