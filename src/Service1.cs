/*
 * Runs a Windows service that listens on a UDP port and lets a remote client lock or log off the
 * console session, sleep, hibernate, shut down or restart the machine, show a console message,
 * change the shared password or stop the service. OnStart loads Config.ini into the password,
 * port, timeout and log-path fields and then starts a background receive loop. Each datagram is
 * decoded as UTF-8 and passed to HandleMessage, and its reply string is sent back to the sender. A
 * client first asks for a one-time token, then sends command|token|HMAC, where the HMAC is
 * HMAC-SHA256 keyed by the password over the command followed by the token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NetSleep_Server
{
    public class Service1 : ServiceBase
    {
        private string password;
        private int port;
        private int timeout;
        /// <summary>
        /// WriteLog uses this path until LoadConfigFile replaces it, so the missing-config message
        /// goes to the executable's folder rather than the configured or default location.
        /// </summary>
        private string logFile = AppDomain.CurrentDomain.BaseDirectory + @"\NetSleepLog.log";

        /// <summary>
        /// Maps each issued token to its UTC expiry. It is static and concurrent and is shared by
        /// every request. An entry leaves when it is redeemed or when a later GET_TOKEN sweeps out
        /// expired entries.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> ActiveTokens = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Stops StartUDPListener from starting a second receive loop. It is cleared only when the
        /// loop's outer setup or loop fails.
        /// </summary>
        private bool listening;

        private IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSSendMessage(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.I4)] int SessionId,
            [MarshalAs(UnmanagedType.LPStr)] string pTitle,
            [MarshalAs(UnmanagedType.U4)] int TitleLength,
            [MarshalAs(UnmanagedType.LPStr)] string pMessage,
            [MarshalAs(UnmanagedType.U4)] int MessageLength,
            [MarshalAs(UnmanagedType.U4)] int Style,
            [MarshalAs(UnmanagedType.U4)] int Timeout,
            [MarshalAs(UnmanagedType.U4)] out int pResponse,
            bool bWait);

        [DllImport("kernel32.dll")]
        static extern int WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Shows a message box on the active console session with a caller-chosen title. Style 0,
        /// timeout 0 and bWait false make the call return without waiting for the user, so resp is
        /// never read.
        /// </summary>
        public static void Show(string title, string message)
        {
            int sessionId = WTSGetActiveConsoleSessionId();
            int resp = 0;

            WTSSendMessage(
                IntPtr.Zero,
                sessionId,
                title,
                title.Length,
                message,
                message.Length,
                0,
                0,
                out resp,
                false
            );
        }

        /// <summary>
        /// Makes the same call as Show but with a fixed title. HandleMessage uses it for MESSAGE:
        /// commands.
        /// </summary>
        public static void ShowMessage(string message)
        {
            string title = "Message from Client - NetSleep";
            int resp = 0;
            int sessionId = WTSGetActiveConsoleSessionId();

            WTSSendMessage(
                IntPtr.Zero,
                sessionId,
                title,
                title.Length,
                message,
                message.Length,
                0,
                0,
                out resp,
                false
            );
        }

        protected override void OnStart(string[] args)
        {
            // The config must load before the listener starts, because StartUDPListener binds to
            // port and the loop reads timeout on every pass.
            LoadConfigFile();

            StartUDPListener(port);

            WriteLog("Service started");
        }

        protected override void OnStop()
        {
            WriteLog("Service stopping");
        }

        private void LoadConfigFile()
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = exePath + @"\Config.ini";

            if (!File.Exists(configPath))
            {
                WriteLog("Config file not found. Create Config.ini to the same directory as NetSleep Server. Exiting...");
                // Ends the process from inside OnStart, so the service never reaches the running
                // state.
                Environment.Exit(-1);
            }

            // Read key=value pairs
            var config = File.ReadLines(configPath)
                             .Where(line => !string.IsNullOrWhiteSpace(line) && line.Contains('=')) // skip empty lines and malformed ones
                             .Select(line => line.Split(new[] { '=' }, 2))
                             .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase);

            // Assign values with defaults
            password = GetValue(config, "Password", "");
            // Splitting with a count of 2 keeps any later '=' in the value, so Password=a=b yields
            // a=b. Repeated keys (compared case-insensitively) make ToDictionary throw, and a
            // non-numeric Port or TimeoutMilliSecond makes int.Parse throw; neither is caught
            // here.
            port = int.Parse(GetValue(config, "Port", "822"));
            timeout = int.Parse(GetValue(config, "TimeoutMilliSecond", "5000"));
            // From here on, WriteLog appends to this path, which falls back to the public users
            // folder when the key is absent.
            logFile = GetValue(config, "LogFileLocation", @"C:\Users\Public\NetSleepLog.log");
        }

        private static string GetValue(Dictionary<string, string> dict, string key, string defaultValue)
        {
            return dict.TryGetValue(key, out string value) ? value : defaultValue;
        }

        private void WriteLog(string message)
        {
            // Each entry is the message followed by the local time. A path that can't be written
            // throws to the caller.
            File.AppendAllText(logFile, $"{message} {DateTime.Now}" + Environment.NewLine);
        }

        /// <summary>
        /// Rewrites Config.ini from the current fields with only these four keys, so any other
        /// lines are dropped. The in-memory password changes before the write, so if the write
        /// fails, the new password stays active until the next load while the file keeps the old
        /// one.
        /// </summary>
        private void ChangePassword(string newPassword)
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = exePath + @"\Config.ini";

            try
            {
                // Update in-memory values
                password = newPassword;

                // Rebuild config file
                StringBuilder configContent = new StringBuilder();
                configContent.AppendLine($"Password={newPassword}");
                configContent.AppendLine($"Port={port}");
                configContent.AppendLine($"TimeoutMilliSecond={timeout}");
                configContent.AppendLine($"LogFileLocation={logFile}");

                File.WriteAllText(configPath, configContent.ToString(), Encoding.UTF8);

                WriteLog("Password changed successfully.");
            }
            catch (Exception ex)
            {
                WriteLog("Error changing password: " + ex.Message);
            }
        }

        private string HandleMessage(string rawMessage)
        {
            // GET_TOKEN is the only request that needs no HMAC. Everything else must take the form
            // message|token|hmac.
            if (rawMessage == "GET_TOKEN")
            {
                // Clean expired tokens
                var now = DateTime.UtcNow;
                var expired = ActiveTokens.Where(kvp => kvp.Value < now).Select(kvp => kvp.Key).ToList();
                foreach (var key in expired)
                    ActiveTokens.TryRemove(key, out _);

                // Enforce rate limit here (e.g. max 100 tokens in progress)
                if (ActiveTokens.Count > 100)
                {
                    // The limit is checked after expired tokens are removed, so only live tokens
                    // count. With 101 or more live tokens the request is refused and no token is
                    // issued.
                    WriteLog($"Too many active requests received.");
                    return "ERROR: Server busy.";
                }

                // Generate and return a new token
                string newToken = Guid.NewGuid().ToString();
                // The token is the GUID's hyphenated default form, so the client must sign exactly
                // that string. The expiry is in UTC to match the validation check.
                ActiveTokens.TryAdd(newToken, DateTime.UtcNow.AddSeconds(30));  // Token valid for 30 seconds
                return "TOKEN:" + newToken;
            }

            // Exactly three fields are required, so command text that contains '|' can never pass
            // this check.
            var parts = rawMessage.Split('|');
            if (parts.Length != 3)
                return "ERROR";

            string message = parts[0];
            string token = parts[1];
            string hmac = parts[2];

            // Validate token
            if (!ActiveTokens.TryRemove(token, out DateTime expiry) || DateTime.UtcNow > expiry)
            {
                // TryRemove makes each token single-use. The token is consumed even when the
                // request later fails the password or HMAC check, so a failed attempt needs a
                // fresh token.
                WriteLog($"Invalid or expired token received.");
                return "TOKEN INVALID OR EXPIRED";
            }

            // Commands cannot be authenticated without a configured password
            if (string.IsNullOrEmpty(password))
            {
                WriteLog($"Authentication failure: no password configured.");
                return "AUTHENTICATION FAILED";
            }

            // Recompute expected HMAC
            string expectedHmac = ComputeHmac(password, message + token);

            // Authenticate
            if (hmac != expectedHmac)
            {
                // ComputeHmac returns uppercase hex and the comparison is ordinal, so lowercase
                // hex of the correct digest is rejected.
                WriteLog($"Authentication failure.");
                return "AUTHENTICATION FAILED";
            }
            else
            {
                // Message authenticated, and token validated
                if (message.StartsWith("MESSAGE:", StringComparison.OrdinalIgnoreCase))
                {
                    // Text after the prefix is shown as-is, even when empty. The prefix match
                    // ignores case, while the plain commands below must match exactly in upper
                    // case.
                    string inboundMessage = message.Substring("MESSAGE:".Length);
                    WriteLog($"Showing message received: {inboundMessage}");
                    ShowMessage(inboundMessage);
                }
                else if (message.StartsWith("CHANGEPASS:", StringComparison.OrdinalIgnoreCase))
                {
                    string newPassword = message.Substring("CHANGEPASS:".Length);
                    // Without this check an empty password would be stored, and every later
                    // command would then fail the configured-password check.
                    if (string.IsNullOrEmpty(newPassword))
                    {
                        WriteLog("Password change rejected: new password is empty.");
                        return "ERROR";
                    }
                    WriteLog("Changing password via request.");
                    // The reply still reports OK if the file write fails, because ChangePassword
                    // logs errors instead of throwing.
                    ChangePassword(newPassword);
                }
                else if (message == "LOCK")
                {
                    WriteLog($"Locking active user session.");
                    // This command locks by disconnecting the console session, and the boolean
                    // result is ignored.
                    ServiceSessionManager.LockActiveUserSession();
                }
                else if (message == "EXIT")
                {
                    WriteLog($"Exiting service.");
                    Process.Start("net", "stop NetSleepServerService").WaitForExit(); // Stop the service to prevent service failure on exit
                    Environment.Exit(0);
                }
                else if (message == "SHUTDOWN")
                {
                    WriteLog($"Shutting down.");
                    // Shutdown, restart, hibernate and sleep start a process and return without
                    // waiting, so the reply is sent while the process runs.
                    Process.Start("shutdown", "-s -t 0");
                }
                else if (message == "RESTART")
                {
                    WriteLog($"Restarting.");
                    Process.Start("shutdown", "-r -t 0");
                }
                else if (message == "HIBERNATE")
                {
                    WriteLog($"Hibernating.");
                    Process.Start("shutdown", "-h");
                }
                else if (message == "LOGOFF")
                {
                    WriteLog($"Logging off user session.");
                    ServiceSessionManager.LogoffActiveUserSession();
                }
                else if (message == "SLEEP")
                {
                    WriteLog($"Putting computer to sleep.");
                    // SetSuspendState('Suspend', false, false) asks for sleep rather than
                    // hibernation, does not force it, and leaves wake events enabled.
                    Process.Start("powershell", "-Command \"Add-Type -AssemblyName System.Windows.Forms; [System.Windows.Forms.Application]::SetSuspendState('Suspend', $false, $false)\"");
                }
            }

            // Every authenticated message reaches this line, including one that matches no
            // command, and the reply echoes its full text.
            return "OK: " + message;
        }

        private void StartUDPListener(int port)
        {
            if (listening)
                return;
            listening = true;

            // The loop runs on a thread-pool task so that OnStart can return. Datagrams are
            // handled one at a time in the order they arrive.
            Task.Run(() =>
            {
                try
                {
                    using (var udpClient = new UdpClient(port))
                    {
                        while (true)
                        {
                            try
                            {

                                // The timeout field (milliseconds, 5000 by default) is reapplied
                                // on every pass. If no datagram arrives in that time, Receive
                                // throws a SocketException; the empty catch swallows it and the
                                // loop waits again.
                                udpClient.Client.ReceiveTimeout = timeout;
                                udpClient.Client.SendTimeout = timeout;

                                // A new endpoint is created on each pass. Receive fills it with
                                // the sender's address, so the reply goes back to that sender.
                                var remoteEP = new IPEndPoint(IPAddress.Any, 0);

                                byte[] receivedBytes = udpClient.Receive(ref remoteEP);
                                string receivedMessage = Encoding.UTF8.GetString(receivedBytes);

                                // Respond differently based on message
                                string response = HandleMessage(receivedMessage);

                                byte[] responseBytes = Encoding.UTF8.GetBytes(response);
                                udpClient.Send(responseBytes, responseBytes.Length, remoteEP);
                            }
                            catch (SocketException)
                            {
                            }
                            catch (Exception ex)
                            {
                                // Any other error, for example one thrown from HandleMessage, is
                                // logged and the loop keeps serving. That datagram gets no reply.
                                WriteLog("Error: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This runs when the port can't be bound or the loop fails. Clearing the flag
                    // lets a later StartUDPListener call try again.
                    listening = false;
                    WriteLog("Error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Produces the digest the client must match: HMAC-SHA256 keyed with the UTF-8 password
        /// over the UTF-8 text, as 64 uppercase hex characters. BitConverter gives pairs such as
        /// "AB-01", and the hyphens are removed.
        /// </summary>
        private string ComputeHmac(string key, string data)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(dataBytes);
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases and sets ServiceName.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
