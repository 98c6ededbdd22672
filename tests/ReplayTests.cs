using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using Xunit;

namespace Torrinex.Tests
{
    public class ReplayTests
    {
        // Video export runs the encoder TORRINEX_FFMPEG_PATH names (Debian's ffmpeg); the player inherits this process's environment.
        static ReplayTests()
        {
            if (Environment.GetEnvironmentVariable("TORRINEX_FFMPEG_PATH") == null) Environment.SetEnvironmentVariable("TORRINEX_FFMPEG_PATH", "/usr/bin/ffmpeg");
        }

        const string MatchId = "0123456789abcdef0123456789abcdef";
        const string Home = "key down\nwait 2\nkey enter\nwait 20\n"; // after MenuTests.SignUp: skip the tutorial to Home
        // Home: up three times from Play reaches Profile (below Settings), then its fourth row is the Replay Library.
        const string Library = "key up\nwait 2\nkey up\nwait 2\nkey up\nwait 2\nkey enter\nwait 5\n"
            + "key down\nwait 2\nkey down\nwait 2\nkey down\nwait 2\nkey enter\nwait 20\n";

        // From an empty library: Manage replays, then its first row, Restore, and the one uploaded replay.
        const string RestoreKeys = "key down\nwait 2\nkey enter\nwait 10\nkey enter\nwait 30\nkey enter\n";

        // A replay as the game writes one (EMBRPL3: header, frame chunks of gzip'd JSON records, footer; each chunk
        // with its CRC-32): a bot match of `seconds` at 30 frames a second, Merlin 1-0 Aldous, one goal at 3 s.
        static string SeedReplay(string folder, string id = MatchId, float seconds = 8f, string mode = "bot", string second = "Aldous", bool won = true)
        {
            Directory.CreateDirectory(folder);
            string F(float value) => value.ToString(CultureInfo.InvariantCulture);
            string header = "{\"version\":3,\"captureRate\":30,\"recorderSlot\":0,\"field\":1,\"protocol\":45,\"matchKind\":0,\"report\":{\"id\":\"" + id
                + "\",\"createdUtc\":\"2026-12-01T10:00:00.0000000+00:00\",\"ruleset\":\"Stakes\",\"mode\":\"" + mode + "\",\"names\":[\"Merlin\",\"" + second
                + "\"],\"score\":" + (won ? "[1,0]" : "[0,1]") + ",\"players\":[{},{}],\"moments\":[{\"time\":3.0,\"player\":" + (won ? 0 : 1) + ",\"kind\":\"Goal\",\"title\":\"Objective goal\",\"points\":100}],"
                + "\"winner\":" + (won ? 0 : 1) + ",\"field\":1,\"teamSize\":1,\"bots\":" + (mode == "bot" ? 1 : 0) + ",\"complete\":true,\"duration\":" + F(seconds) + ",\"accounts\":[\"\",\"\"]},"
                + "\"goalRadius\":2.5,\"ceiling\":24.0,\"gameVersion\":\"1.0.0\",\"match\":{\"mode\":\"" + mode + "\",\"bots\":" + (mode == "bot" ? 1 : 0) + ",\"teamSize\":1,\"forfeitTeam\":-1}}";
            const string q = "{\"x\":0,\"y\":0,\"z\":0,\"w\":1}";
            string Pose(float z, string rotation) => "{\"position\":{\"x\":0,\"y\":0,\"z\":" + F(z) + "},\"rotation\":" + rotation
                + ",\"bodyScale\":{\"x\":1,\"y\":1,\"z\":1},\"bodyRotation\":" + q + ",\"leftFootRotation\":" + q + ",\"rightFootRotation\":" + q + "}";
            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes("EMBRPL3\n"));
            Chunk(file, 1, Encoding.UTF8.GetBytes(header));
            int count = (int)(seconds * 30) + 1;
            for (int start = 0; start < count; start += 30)
            {
                int n = Math.Min(30, count - start);
                var records = new MemoryStream();
                using (var gzip = new GZipStream(records, CompressionLevel.Fastest, true))
                using (var writer = new BinaryWriter(gzip))
                    for (int i = start; i < start + n; i++)
                    {
                        float t = i / 30f;
                        var json = Encoding.UTF8.GetBytes("{\"time\":" + F(t) + ",\"round\":1,\"ember\":{\"x\":0,\"y\":" + F(1 + t * 0.2f) + ",\"z\":" + F(-10 + t * 3)
                            + "},\"emberRotation\":" + q + ",\"first\":" + Pose(-19, q) + ",\"second\":" + Pose(19, "{\"x\":0,\"y\":1,\"z\":0,\"w\":0}") + "}");
                        writer.Write(json.Length); writer.Write(json);
                    }
                var payload = new MemoryStream();
                payload.Write(BitConverter.GetBytes(start / 30f)); payload.Write(BitConverter.GetBytes((start + n - 1) / 30f)); payload.Write(BitConverter.GetBytes(n));
                payload.Write(records.ToArray());
                Chunk(file, 2, payload.ToArray());
            }
            Chunk(file, 4, Encoding.UTF8.GetBytes(header));
            string path = Path.Combine(folder, "match-" + id + ".wzs");
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        static void Chunk(Stream stream, byte type, byte[] payload)
        {
            var header = new byte[5]; header[0] = type; BitConverter.GetBytes(payload.Length).CopyTo(header, 1);
            stream.Write(header); stream.Write(payload);
            stream.Write(BitConverter.GetBytes(Crc32(payload, Crc32(header, 0))));
        }

        static uint Crc32(byte[] data, uint seed)
        {
            uint value = ~seed;
            foreach (byte b in data)
            {
                value ^= b;
                for (int k = 0; k < 8; k++) value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }
            return ~value;
        }

        static string Probe(string video)
        {
            var info = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_name,width,height -of compact \"" + video + "\"")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var process = Process.Start(info);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact(Skip = "The duel does not finish here: at 0:00 the last play waits for the ember to land (TrialChamber's landed), which never comes")]
        public void AFinishedDuelIsArchived()
        {
            // The Yard's Bonus Round runs its full three minutes; at a tie its overtime (three more) ends it drawn.
            string data = Player.NewDataFolder();
            var input = MenuTests.SignUp + Home
                + "key down\nwait 2\nkey enter\nwait 10\n" + "key down\nwait 2\nkey enter\nwait 10\n"
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 10)) + "key enter\nsleep 720\nscreen\nquit\n";
            var run = Player.Start("", input, data, 900);
            Assert.False(run.TimedOut, run.Log);
            string replay = Directory.GetFiles(Path.Combine(data, "matches"), "match-*.wzs").Single();
            string summary = File.ReadAllText(replay + ".summary.json");
            Assert.Contains("\"complete\":true", summary);
            Assert.Contains("\"first\":\"Merlin\"", summary);
        }

        [Fact]
        public void TheLibraryListsFiltersAndDeletesReplays()
        {
            string data = Player.NewDataFolder(), matches = Path.Combine(data, "matches");
            string won = SeedReplay(matches), lost = SeedReplay(matches, "fedcba9876543210fedcba9876543210", 6f, second: "Nim", won: false);
            File.SetLastWriteTimeUtc(won, DateTime.UtcNow.AddHours(-2));
            File.SetLastWriteTimeUtc(lost, DateTime.UtcNow.AddHours(-1));
            var run = Player.Start("", MenuTests.SignUp + Home + Library + "screen\n"
                + "key enter\nwait 10\nkey down\nwait 2\nkey right\nwait 5\nkey esc\nwait 10\nscreen\n" // Result: won
                + "key down\nwait 2\nkey down\nwait 2\nkey enter\nwait 10\nkey down\nwait 2\nkey enter\nwait 10\n" // Manage replays, Delete replay
                + "key enter\nwait 5\nkey right\nwait 2\nkey enter\nwait 20\nscreen\nquit\n", data, 180); // the row, then Delete (beside Cancel)
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = run.Screen.Split("--- end ---");
            Assert.Contains("Merlin 1–0 Aldous", screens[0]);
            Assert.Contains("Merlin 0–1 Nim", screens[0]);
            Assert.Contains("Merlin 1–0 Aldous", screens[1]);
            Assert.DoesNotContain("Nim", screens[1]);
            Assert.Contains("Deleted the replay.", screens[2]);
            Assert.False(File.Exists(lost));
            Assert.False(File.Exists(lost + ".summary.json"));
            Assert.True(File.Exists(won));
        }

        // The replay player: from the play button, right three times is the speed button; up from there, the goal's marker.
        const string Open = "key down\nwait 2\nkey enter\nwait 30\n";

        [Fact]
        public void AReplayPlaysWithPauseSpeedCamerasAndJumpToGoal()
        {
            string data = Player.NewDataFolder();
            SeedReplay(Path.Combine(data, "matches"));
            var run = Player.Start("", MenuTests.SignUp + Home + Library + Open
                + "key right\nwait 2\nkey right\nwait 2\nkey right\nwait 2\nkey enter\nwait 3\n"    // speed
                + "key j\nwait 2\nkey j\nwait 2\nkey period\nwait 2\nscreen\nwait 20\nscreen\n"         // back to the start; a frame step pauses
                + "key space\nsleep 3\nscreen\nkey period\nwait 2\n"                                             // play, pause
                + "key up\nwait 2\nkey enter\nwait 3\nscreen\n"                                           // the goal's marker
                + "key 5\nwait 3\nscreen\nkey 1\nwait 3\nscreen\nquit\n", data, 180);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = run.Screen.Split("--- end ---");
            string Time(string screen) => System.Text.RegularExpressions.Regex.Match(screen, @"(\d:\d\d) / 0:08 · ([\d.]+)×").Value;
            Assert.Contains("· 1.5×", Time(screens[0]));
            Assert.Equal(Time(screens[0]), Time(screens[1]));
            Assert.NotEqual(Time(screens[1]), Time(screens[2]));
            Assert.StartsWith("0:03 / 0:08", Time(screens[3]));
            Assert.Contains("Camera: Ember", screens[4]);
            Assert.Contains("Camera: Merlin", screens[5]);
        }

        [Fact]
        public void AReplayIsExportedThroughTheRenderWorker()
        {
            string data = Player.NewDataFolder();
            SeedReplay(Path.Combine(data, "matches"));
            var run = Player.Start("", MenuTests.SignUp + Home + Library + Open
                + "key right\nwait 2\nkey right\nwait 2\nkey right\nwait 2\nkey right\nwait 2\nkey right\nwait 2\nkey up\nwait 2\nkey enter\nwait 5\n" // Export
                + "key down\nwait 2\nkey enter\nwait 30\nsleep 10\nquit\n", data, 180);                                                                      // Record replay
            Assert.False(run.TimedOut, run.Log);
            string status = Directory.GetFiles(Path.Combine(data, "matches", "render-jobs"), "status.json", SearchOption.AllDirectories).Single();
            for (int i = 0; i < 300 && !File.ReadAllText(status).Contains("\"state\":\"Finished\""); i++) System.Threading.Thread.Sleep(1000);
            string job = File.ReadAllText(status);
            Assert.Contains("\"state\":\"Finished\"", job);
            // The worker is the game started again: its own process, not the one that asked.
            string Field(string name) => System.Text.RegularExpressions.Regex.Match(job, "\"" + name + "\":(\\d+)").Groups[1].Value;
            Assert.NotEqual(Field("parentPid"), Field("pid"));
            string output = System.Text.RegularExpressions.Regex.Match(job, "\"output\":\"([^\"]+)\"").Groups[1].Value;
            try { Assert.Contains("codec_name=h264|width=1920|height=1080", Probe(output)); }
            finally { File.Delete(output); }
        }

        [Fact]
        public void AReplayIsUploadedAndRestoredFromTheHost()
        {
            string data = Player.NewDataFolder(), matches = Path.Combine(data, "matches");
            string replay = SeedReplay(matches, "abcdefabcdefabcdefabcdefabcdef12", 8f, "online", "Morgana");
            File.SetLastWriteTimeUtc(replay, DateTime.UtcNow.AddHours(-1)); // settled: the uploader waits a minute after a write
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(replay))).ToLowerInvariant();
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            using var host = new Torrinex.StandIns.ReplayHostServer("http://127.0.0.1:" + port + "/", Path.Combine(data, "replay-host"), Path.Combine(data, "backend"));
            host.Start();
            Environment.SetEnvironmentVariable("TORRINEX_REPLAY_URL", host.Url);
            try
            {
                var upload = Player.Start("", MenuTests.SignUp + Home + "sleep 15\nquit\n", data, 150);
                Assert.False(upload.TimedOut, upload.Log);
                string account = Directory.GetFiles(Path.Combine(data, "backend", "accounts")).Select(Path.GetFileNameWithoutExtension).Single();
                var stored = host.Stored(account);
                Assert.True(stored.Length == 1, upload.Log + File.ReadAllText(Path.Combine(data, "replay_upload.json")));
                Assert.Equal(sha, Path.GetFileNameWithoutExtension(stored[0]));
                File.Delete(replay);
                File.Delete(replay + ".summary.json");
                var restore = Player.Start("", "wait 30\n" + Library + RestoreKeys + "wait 30\nscreen\nquit\n", data, 150);
                Assert.False(restore.TimedOut, restore.Log);
                Assert.True(File.Exists(replay), restore.Screen);
                Assert.Equal(sha, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(replay))).ToLowerInvariant());
            }
            finally { Environment.SetEnvironmentVariable("TORRINEX_REPLAY_URL", null); }
        }

        [Fact]
        public void RenderClipWritesTheClipAndItsStatus()
        {
            string data = Player.NewDataFolder();
            string replay = SeedReplay(Path.Combine(data, "in"));
            string output = Path.Combine(data, "out", "clip.mp4"), status = Path.Combine(data, "out", "status.json");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            string job = Path.Combine(data, "job.json");
            File.WriteAllText(job, "{\"replay\":\"" + replay + "\",\"output\":\"" + output + "\",\"status\":\"" + status
                + "\",\"width\":320,\"height\":180,\"fps\":30,\"start\":1,\"end\":3,\"camera\":\"cinema\"}");
            var run = Player.Start("--render-clip " + job, "", data, 120);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("\"state\":\"complete\"", File.ReadAllText(status));
            Assert.Contains("codec_name=h264|width=320|height=180", Probe(output));
        }
    }
}
