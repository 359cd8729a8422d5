/*
 * Starts a fresh temp copy of the Debug net48 build with a Config.ini that names a free UDP port
 * and a log file in that folder, then talks to it over loopback UDP. Tests call Ready first, then
 * Send, Token or Command, where Command fetches a new token and signs it with Signed. Log and
 * Output let Eventually poll the log file and the captured stdout. Dispose kills the process and
 * deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NetSleep_Server.Tests
{
    /// <summary>
    /// A copy of the built service in a temp folder, started with stubs/run as the README does,
    /// and a UDP client on 127.0.0.1 that talks to it.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Five levels up from the test binaries, which from
        /// tests/NetSleep_Server.Tests/bin/Debug/&lt;framework&gt;/ is the folder holding src and
        /// stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        public readonly string Folder = Directory.CreateTempSubdirectory("netsleep").FullName;
        public readonly int Port;
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();
        readonly UdpClient client = new UdpClient();

        public string ConfigPath => Path.Combine(Folder, "Config.ini");
        public string LogPath => Path.Combine(Folder, "service.log");

        public RunningService(string? password = "secret", bool withConfig = true)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // Binding to port 0 lets the system pick a free port, and the probe is closed so the
            // service can bind that number.
            using (var probe = new UdpClient(0))
                Port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            if (withConfig)
                File.WriteAllText(ConfigPath, (password == null ? "" : $"Password={password}\n") + $"Port={Port}\nLogFileLocation={LogPath}\n");

            Process = new Process { StartInfo = new ProcessStartInfo(Path.Combine(Root, "stubs/run"), Folder) { RedirectStandardOutput = true } };
            // Lines arrive on another thread, so appends and the Output getter share the builder's
            // lock.
            Process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            // After two seconds without a reply, Receive throws SocketException, which Send turns
            // into null.
            client.Client.ReceiveTimeout = 2000;
        }

        /// <summary>Waits until the listener answers; the first datagram is one that creates no token.</summary>
        public RunningService Ready()
        {
            // Each unanswered PING costs up to two seconds, so this tries for about two minutes
            // and fails early if the process has quit. It returns after the first reply or the
            // sixtieth silent try.
            for (int i = 0; i < 60 && Send("PING") == null; i++)
                Assert.False(Process.HasExited, "the service exited");
            return this;
        }

        public string? Send(string datagram)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(datagram);
            client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, Port));
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                return Encoding.UTF8.GetString(client.Receive(ref remote));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public string Token() => Send("GET_TOKEN")!.Substring("TOKEN:".Length);

        /// <summary>COMMAND|token|HMAC, the HMAC-SHA256 keyed with the password over command and token, in uppercase hex.</summary>
        public string Signed(string command, string token, string password = "secret") =>
            command + "|" + token + "|" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(command + token)));

        /// <summary>
        /// Every call takes a new token, so no token is reused across commands.
        /// </summary>
        public string? Command(string command, string password = "secret") => Send(Signed(command, Token(), password));

        public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Asserts that the text shows up in what read returns within ten seconds.</summary>
        public static void Eventually(Func<string> read, string text)
        {
            // Polls every 100 ms up to 100 times, and the final read gives Assert.Contains the
            // current text for its failure message.
            for (int i = 0; i < 100 && !read().Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, read());
        }

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int signal);

        /// <summary>
        /// Signal 15 is SIGTERM, which asks the process to stop instead of killing it outright.
        /// </summary>
        public void Terminate() => kill(Process.Id, 15);

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
            client.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
