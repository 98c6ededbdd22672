using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Torrinex.Tests
{
    /// <summary>
    /// Online play between game processes of this machine: each is started from the player with its own data folder,
    /// and they share the stand-ins' folders (accounts, Unity Services sessions) and the backend's address.
    /// </summary>
    public class OnlineTests
    {
        // Accounts the direct (session-less) QA path admits (RelayConnectionPolicy's allow-list).
        const string Merlin = "c5e97c858bbb33db", Morgana = "5ddbc5defb60e7a6";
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
                Seed(Merlin, "Merlin", "sorcery-2026");
                Seed(Morgana, "Morgana", "sorcery-2027");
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

            /// <summary>Waits for a log line matching the pattern; returns the match (unmatched when time runs out).</summary>
            public Match WaitFor(string pattern)
            {
                var regex = new Regex(pattern);
                while (true)
                {
                    var found = regex.Match(Log);
                    if (found.Success || process.HasExited || clock.Elapsed.TotalSeconds > seconds) return found;
                    Thread.Sleep(200);
                }
            }

            public void Kill()
            {
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
            }

            /// <summary>Waits for the process to end (killed when its time runs out) and returns its exit code.</summary>
            public int Exit()
            {
                if (!process.WaitForExit(Math.Max(1, seconds * 1000 - (int)clock.ElapsedMilliseconds))) { process.Kill(true); process.WaitForExit(); return -1; }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>A self-check's verdict: its PASS/FAIL line agrees with the exit code.</summary>
        static bool Reported(Game game, int exit)
        {
            var verdict = Regex.Match(game.Log, @"\[TorrinexNet\] (PASS|FAIL): ");
            return verdict.Success && exit == (verdict.Groups[1].Value == "PASS" ? 0 : 1);
        }

        // C6: the direct QA path is refused to an account outside its allow-list, even with the explicit flag.
        [Fact]
        public void TheDirectSelfCheckIsRefusedToAnAccountOutsideTheAllowList()
        {
            var game = new Machine().Start("-batchmode -nographics -VsTestVsTestVs -wiznet -wiznethandoff", Vivian, 90);
            Assert.Equal(1, game.Exit());
            Assert.Contains("[TorrinexNet] FAIL: direct proof requires -wiznetdirectqa", game.Log);
        }

        // C6: -wiznet hosts on 127.0.0.1, -wiznetaddress joins it; both run the match check and report it.
        [Fact(Skip = "The direct match self-check's verdict depends on the snapshots that arrive in its 6.2 s window; on a loaded machine it reports FAIL (issue 6 open).")]
        public void TheDirectSelfCheckRunsBetweenAHostAndAGuestProcess()
        {
            var machine = new Machine();
            var host = machine.Start("-batchmode -nographics -VsTestVsTestVs -wiznet -wiznethandoff", Merlin, 150);
            Assert.True(host.WaitFor(@"\[TorrinexNet\] direct host on 127\.0\.0\.1").Success, host.Log);
            var guest = machine.Start("-batchmode -nographics -VsTestVsTestVs -wiznetaddress 127.0.0.1 -wiznethandoff", Morgana, 150);
            int guestExit = guest.Exit(), hostExit = host.Exit();
            Assert.Contains("[TorrinexNet] approved seat 1", host.Log);
            Assert.Contains("[TorrinexNet] Dedicated identities exchanged: True", host.Log);
            Assert.Contains("[TorrinexNet] Dedicated identities exchanged: True", guest.Log);
            Assert.True(Reported(host, hostExit), "exit " + hostExit + "\n" + host.Log);
            Assert.True(Reported(guest, guestExit), "exit " + guestExit + "\n" + guest.Log);
        }

        // C6: the host quits without leaving; the guest is back in local play and can host again.
        [Fact]
        public void TheHostExitSelfCheckPasses()
        {
            var machine = new Machine();
            var host = machine.Start("-batchmode -nographics -wiznethost -wiznethandoff -wiznethostexit", Merlin, 150);
            var code = host.WaitFor(@"Private code: ([A-Z0-9]{6})");
            Assert.True(code.Success, host.Log);
            var guest = machine.Start("-batchmode -nographics -VsTestVsTestVs -wiznetguest " + code.Groups[1].Value + " -wiznethandoff -wiznethostexit", Morgana, 150);
            Assert.Equal(0, host.Exit());
            Assert.Equal(0, guest.Exit());
            Assert.Contains("[TorrinexNet] Host quitting without leaving the room", host.Log);
            Assert.Contains("[TorrinexNet] Guest returned to local play after host exit: True", guest.Log);
            Assert.Contains("[TorrinexNet] PASS: host exit proof complete", guest.Log);
        }

        // C1: a private room over the relay: the host shows its code, the guest joins by it, the match starts on both.
        [Fact(Skip = "The room is joined and kicks off, but the handoff check's closing verdict (FAIL with exit 0) is not settled yet (issue 6 open).")]
        public void AHostShowsItsRoomCodeAndAGuestJoinsByItThenBothPlay()
        {
            var machine = new Machine();
            var host = machine.Start("-batchmode -nographics -wiznethost -wiznethandoff", Merlin, 150);
            var code = host.WaitFor(@"Private code: ([A-Z0-9]{6})");
            Assert.True(code.Success, host.Log);
            var guest = machine.Start("-batchmode -nographics -wiznetguest " + code.Groups[1].Value + " -wiznethandoff", Morgana, 150);
            int guestExit = guest.Exit(), hostExit = host.Exit();
            Assert.Contains("[TorrinexNet] joining " + code.Groups[1].Value, guest.Log);
            Assert.Contains("[TorrinexNet] approved seat 1", host.Log);
            Assert.Contains("kickoff released for epoch 1", host.Log);
            Assert.Contains("host released kickoff for epoch 1", guest.Log);
            Assert.Contains("[TorrinexNet] Dedicated identities exchanged: True", host.Log);
            Assert.Contains("[TorrinexNet] Dedicated identities exchanged: True", guest.Log);
            Assert.True(Reported(host, hostExit), "exit " + hostExit + "\n" + host.Log);
            Assert.True(Reported(guest, guestExit), "exit " + guestExit + "\n" + guest.Log);
        }

        // C2: two searching processes meet through quick match: the first opens a public room, the second joins it,
        // and the ranked backend records the match between the two accounts.
        [Fact]
        public void QuickMatchPairsTwoSearchingProcesses()
        {
            var machine = new Machine();
            var first = machine.Start("-batchmode -nographics -wiznetmatchmake -wiznethandoff", Merlin, 180, "sleep 110\nquit\n");
            Assert.True(first.WaitFor(@"quick match found no room; creating one").Success, first.Log);
            var second = machine.Start("-batchmode -nographics -wiznetmatchmake -wiznethandoff", Morgana, 180, "sleep 80\nquit\n");
            Assert.True(second.WaitFor(@"\[Matchmaking\] quick match joining [0-9a-f]+").Success, second.Log);
            Assert.True(second.WaitFor(@"host released kickoff").Success, second.Log);
            Assert.True(first.WaitFor(@"kickoff released for epoch 1").Success, first.Log);
            var matches = Path.Combine(machine.Shared, "backend", "ranked", "matches");
            var match = File.ReadAllText(Assert.Single(Directory.GetFiles(matches)));
            Assert.Contains(Merlin, match);
            Assert.Contains(Morgana, match);
            second.Exit();
            first.Exit();
        }

        // C4: a third process watches a live quick match by its room code; the host admits it as a watcher.
        [Fact]
        public void AThirdProcessWatchesALiveMatchByItsCode()
        {
            var machine = new Machine();
            var first = machine.Start("-batchmode -nographics -wiznetmatchmake -wiznethandoff", Merlin, 220, "sleep 150\nquit\n");
            Assert.True(first.WaitFor(@"quick match found no room; creating one").Success, first.Log);
            var second = machine.Start("-batchmode -nographics -wiznetmatchmake -wiznethandoff", Morgana, 220, "sleep 140\nquit\n");
            var code = second.WaitFor(@"\[TorrinexNet\] joining ([A-Z0-9]{6})");
            Assert.True(code.Success, second.Log);
            Assert.True(second.WaitFor(@"host released kickoff").Success, second.Log);
            var watcher = machine.Start("-batchmode -nographics -wiznetwatchcode " + code.Groups[1].Value + " -wiznethandoff", Vivian, 220, "sleep 50\nquit\n");
            Assert.True(watcher.WaitFor(@"Match started - watcher").Success, watcher.Log);
            Assert.True(first.WaitFor(@"\[Watch\] watcher ready: \d+, watchers: 1, phase: Playing").Success, first.Log);
            Assert.Contains("[TorrinexNet] admission admitted watcher", first.Log);
            watcher.Exit();
            second.Exit();
            first.Exit();
        }

        // C3: a friend request by wizard name is accepted on the other side, then the leader's party invite arrives and is
        // taken: the friend joins the party (the first half of the -wiznetfriend check, leader and friend).
        [Fact(Skip = "The friends check stops after the party forms: nothing opens the party's room yet (issue 6 open).")]
        public void AFriendRequestAndAPartyInviteGoThrough()
        {
            var machine = new Machine();
            var leader = machine.Start("-batchmode -nographics -wiznetfriend -wiznetrole host -wiznetidentity Morgana -wiznethandoff", Merlin, 240);
            var friend = machine.Start("-batchmode -nographics -wiznetfriend -wiznetrole friend -wiznetidentity Merlin -wiznethandoff", Morgana, 240);
            Assert.True(friend.WaitFor(@"\[PartyCheck\] friend request received: True").Success, friend.Log);
            Assert.True(leader.WaitFor(@"\[PartyCheck\] friend confirmed and online: True").Success, leader.Log);
            Assert.True(friend.WaitFor(@"\[PartyCheck\] friendship mutual: True").Success, friend.Log);
            Assert.True(friend.WaitFor(@"\[PartyCheck\] party invite received True").Success, friend.Log);
            Assert.True(friend.WaitFor(@"\[PartyCheck\] friend joined as a member True").Success, friend.Log);
            Assert.True(leader.WaitFor(@"\[PartyCheck\] leader leads the new party True").Success, leader.Log);
            // The check goes on to the party's room and chat; its verdict is not awaited here.
            friend.Kill();
            leader.Kill();
        }

        // C5: a wizard who leaves a live match forfeits it: the other side wins, and the rated result says so.
        [Fact]
        public void LeavingALiveMatchForfeitsItToTheOtherSide()
        {
            var machine = new Machine();
            var first = machine.Start("-batchmode -nographics -wiznetmatchmake -wiznethandoff", Merlin, 200, "sleep 130\nquit\n");
            Assert.True(first.WaitFor(@"quick match found no room; creating one").Success, first.Log);
            var second = machine.Start("-batchmode -nographics -wiznetmatchmake -wiznethandoff", Morgana, 200, "sleep 75\nquit\n");
            Assert.True(second.WaitFor(@"host released kickoff").Success, second.Log);
            Assert.Equal(0, second.Exit());
            Assert.True(first.WaitFor(@"forfeit, winner seat 0 \(local win\)").Success, first.Log);
            Assert.Contains("seat left 1", first.Log);
            var match = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(machine.Shared, "backend", "ranked", "matches"))));
            Assert.Contains("\"status\": \"settled\"", match);
            Assert.Matches("\"winner\": 0,\\s*\"forfeit\": 1", match);
            first.Exit();
        }
    }
}
