using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Torrinex.Tests
{
    /// <summary>
    /// Online play between game processes of this machine: each is started from the player with its own data folder,
    /// and they share the stand-ins' folders (accounts, Unity Services sessions) and the backend's address.
    /// </summary>
    public class OnlineTests
    {
        // An account the direct QA path does not admit.
        const string Vivian = "0f1e2d3c4b5a6978";

        /// <summary>The folders and backend address two or more game processes share.</summary>
        sealed class Machine
        {
            public readonly string Shared = Player.NewDataFolder();
            public readonly string Backend;

            public Machine()
            {
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                Backend = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
                port.Stop();
                Seed(Vivian, "Vivian", "sorcery-2028");
            }

            /// <summary>A signed-up account in the backend stand-in's folder, and the test account file that names it.</summary>
            void Seed(string id, string name, string password)
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32);
                var email = name.ToLowerInvariant() + "@example.com";
                Directory.CreateDirectory(Path.Combine(Shared, "backend", "accounts"));
                File.WriteAllText(Path.Combine(Shared, "backend", "accounts", id + ".json"),
                    $"{{\"playFabId\":\"{id}\",\"entityId\":\"{id}e\",\"email\":\"{email}\",\"passwordSalt\":\"{Convert.ToBase64String(salt)}\","
                    + $"\"passwordHash\":\"{Convert.ToBase64String(hash)}\",\"displayName\":\"{name}\"}}");
                File.WriteAllText(Path.Combine(Shared, id + ".json"), $"{{\"email\":\"{email}\",\"password\":\"{password}\",\"playFabId\":\"{id}\"}}");
            }

            /// <summary>Starts a game process signed in (by NetworkLaunch) as the account.</summary>
            public Game Start(string arguments, string account, int seconds, string input = "") =>
                new Game(this, arguments, account, seconds, input);
        }

        /// <summary>A game process started from the player, like Player.Start, but running while the test goes on.</summary>
        sealed class Game
        {
            readonly Process process;
            readonly StringBuilder log = new StringBuilder(), screen = new StringBuilder();
            readonly int seconds;
            readonly Stopwatch clock = Stopwatch.StartNew();

            public Game(Machine machine, string arguments, string account, int seconds, string input)
            {
                this.seconds = seconds;
                var data = Player.NewDataFolder();
                var info = new ProcessStartInfo(Player.Executable, arguments)
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                };
                info.Environment["TORRINEX_DATA"] = data;
                info.Environment["TORRINEX_POSTHOG_DIR"] = Path.Combine(data, "posthog");
                info.Environment["TORRINEX_BACKEND_DIR"] = Path.Combine(machine.Shared, "backend");
                info.Environment["TORRINEX_SERVICES_DIR"] = Path.Combine(machine.Shared, "services");
                info.Environment["TORRINEX_BACKEND_URL"] = machine.Backend;
                if (account != null) info.Environment["ASCEND_TEST_ACCOUNT_FILE"] = Path.Combine(machine.Shared, account + ".json");
                process = Process.Start(info);
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (screen) screen.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                process.StandardInput.Write(input);
                process.StandardInput.Close();
            }

            public string Log { get { lock (log) return log.ToString(); } }

            /// <summary>Waits for the process to end (killed when its time runs out) and returns its exit code.</summary>
            public int Exit()
            {
                if (!process.WaitForExit(Math.Max(1, seconds * 1000 - (int)clock.ElapsedMilliseconds))) { process.Kill(true); process.WaitForExit(); return -1; }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // C6: the direct QA path is refused to an account outside its allow-list, even with the explicit flag.
        [Fact]
        public void TheDirectSelfCheckIsRefusedToAnAccountOutsideTheAllowList()
        {
            var game = new Machine().Start("-batchmode -nographics -VsTestVsTestVs -wiznet -wiznethandoff", Vivian, 90);
            Assert.Equal(1, game.Exit());
            Assert.Contains("[TorrinexNet] FAIL: direct proof requires -wiznetdirectqa", game.Log);
        }
    }
}
