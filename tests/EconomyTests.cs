using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace Torrinex.Tests
{
    /// <summary>The account and its services, played through the player against the stand-ins' folders.</summary>
    public class EconomyTests : IDisposable
    {
        const string Email = "merlin@example.com", Password = "sorcery-2026";
        // From the sign-in gate: Log In, the email and password typed, then Log In.
        const string LogIn = "key enter\nwait 5\nkey enter\nwait 3\ntype " + Email + "\nwait 2\nkey enter\nwait 3\n" + PasswordAndLogIn;
        // On the Log In page with the email kept: the password, then Log In.
        const string PasswordAndLogIn = "key down\nwait 2\nkey enter\nwait 3\ntype " + Password + "\nwait 2\nkey enter\nwait 3\nkey down\nwait 2\nkey enter\nwait 40\n";
        const string SkipTutorial = "key down\nwait 2\nkey enter\nwait 20\n";

        readonly string backendUrl = Environment.GetEnvironmentVariable("TORRINEX_BACKEND_URL");

        // The game's own backend listens in the game's process: each test gives it an address of its own.
        public EconomyTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("TORRINEX_BACKEND_URL", "http://127.0.0.1:" + port);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("TORRINEX_BACKEND_URL", backendUrl);

        static string Down(int rows) => string.Concat(Enumerable.Repeat("key down\nwait 3\n", rows));

        static string[] Screens(Run run) => run.Screen.Split("--- end ---");

        static Run Play(string input, string data, int seconds = 120)
        {
            var run = Player.Start("", input + "quit\n", data, seconds);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.DoesNotContain("Exception:", run.Log);
            return run;
        }

        // A first run creates the account from the gate and skips the tutorial; the backend file of the account.
        static string SignedUp(string data)
        {
            Play(MenuTests.SignUp + SkipTutorial, data);
            return Directory.GetFiles(Path.Combine(data, "backend", "accounts")).Single();
        }

        static string Outbox(string data) => File.ReadAllText(Path.Combine(data, "backend", "outbox.jsonl"));

        [Fact]
        public void TheAccountIsRememberedVerifiedSignedOutRecoveredAndLoggedInAgain()
        {
            var data = Player.NewDataFolder();
            SignedUp(data);
            // Restarted: the remembered device signs in by itself. Settings › Profile & Account › Email › Send Verification, then Log Out.
            var run = Play("wait 30\nscreen\nfind Settings\nkey enter\nwait 10\nfind Profile & Account\nkey enter\nwait 10\n"
                + Down(1) + "key enter\nwait 10\n" + Down(1) + "key enter\nwait 20\nscreen\nkey esc\nwait 5\n"
                + Down(2) + "key enter\nwait 10\nscreen\n", data);
            var screens = Screens(run);
            Assert.Contains("> Play", screens[0]);
            Assert.Contains("Appears as:   " + Email, screens[1]);
            Assert.Contains("Signed out.", screens[2]);
            Assert.Contains("Log In", screens[2]);
            Assert.Equal(2, Outbox(data).Split('\n').Count(line => line.Contains("\"verification\"")));

            // Signed out, the device is forgotten: the gate, Forgot Password › Send Reset Link, then Log In.
            run = Play("wait 20\nscreen\nkey enter\nwait 5\nkey enter\nwait 3\ntype " + Email + "\nwait 2\nkey enter\nwait 3\n"
                + Down(3) + "key enter\nwait 5\n" + Down(1) + "key enter\nwait 10\nscreen\nkey esc\nwait 5\n"
                + "key enter\nwait 5\n" + PasswordAndLogIn
                + "screen\n", data);
            screens = Screens(run);
            Assert.Contains("Sign in before entering Torrinex.", screens[0]);
            Assert.Contains("a reset link will arrive by email", screens[1]);
            Assert.Contains("\"recovery\",\"to\":\"" + Email + "\"", Outbox(data));
            Assert.Contains("> Play", screens[2]);
        }

        [Fact]
        public void TheGiftTheBackendHoldsIsListedOpenedAndMarkedRead()
        {
            var data = Player.NewDataFolder();
            var id = Path.GetFileNameWithoutExtension(SignedUp(data));
            var gifts = Path.Combine(data, "backend", "gifts", id + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(gifts));
            File.WriteAllText(gifts, "{\"gifts\":[{\"id\":\"g1\",\"type\":\"currency\",\"currency\":\"sparks\",\"name\":\"A purse of sparks\","
                + "\"message\":\"For your first duel\",\"amount\":250,\"createdAt\":1796934393445,\"readAt\":0}]}");
            var run = Play("wait 30\n" + Down(5) + "key enter\nwait 20\nscreen\nkey enter\nwait 10\nscreen\n", data);
            var screens = Screens(run);
            Assert.Contains("> A purse of sparks", screens[0]);
            Assert.Contains("NEW", screens[0]);
            Assert.Contains("Received as a currency bonus", screens[1]);
            Assert.NotEqual(0L, (long)JsonNode.Parse(File.ReadAllText(gifts))["gifts"][0]["readAt"]);
        }

        [Fact]
        public void ASettingChangedOnOneDeviceIsAppliedOnAFreshOne()
        {
            var first = Player.NewDataFolder();
            // Welcome › Settings › Preferences: Controller Aim up three steps; the tutorial closes the menu, the change goes up.
            Play(MenuTests.SignUp + Down(2) + "key enter\nwait 10\n" + "find Preferences\nkey enter\nwait 10\n" + Down(4)
                + "key right\nwait 3\nkey right\nwait 3\nkey right\nwait 3\nkey esc\nwait 5\nkey esc\nwait 5\n"
                + "key up\nwait 3\nkey up\nwait 3\nkey enter\nwait 20\nsleep 7\n", first);
            var fresh = Player.NewDataFolder();
            CopyFolder(Path.Combine(first, "backend"), Path.Combine(fresh, "backend"));
            var run = Play("wait 20\n" + LogIn + Down(2) + "key enter\nwait 10\n" + "find Preferences\nkey enter\nwait 10\n" + Down(4) + "screen\n", fresh);
            Assert.Contains("> Controller Aim   1.30", run.Screen);
        }

        [Fact]
        public void TheUpdateCardShowsTheFeedsReleaseAndNoneWithoutOne()
        {
            var data = Player.NewDataFolder();
            var run = Play(MenuTests.SignUp + SkipTutorial + "wait 20\nscreen\n" + "find Settings\nkey enter\nwait 10\nscreen\n", data);
            Assert.DoesNotContain(" out!", run.Screen);
            Assert.DoesNotContain("Update ready", run.Screen);
            File.WriteAllText(Path.Combine(data, "backend", "releases.json"), "{\"release\":{\"id\":\"r-1-2\",\"version\":\"1.2.0\","
                + "\"notes\":\"Faster embers and a new court.\",\"published_at\":\"2026-12-01T00:00:00Z\",\"verified\":true}}");
            run = Play("wait 60\nscreen\nkey esc\nwait 5\n" + "find Settings\nkey enter\nwait 10\n" + Down(1) + "screen\n", data);
            var screens = Screens(run);
            Assert.Contains("Torrinex 1.2.0 out!", screens[0]);
            Assert.Contains("> Update ready", screens[1]);
            Assert.Contains("Version 1.2.0 is out. See what's new.", screens[1]);
        }

        [Fact(Skip = "Passes alone, but in the full suite the tutorial's events are sometimes not in the analytics file yet; cause not traced (issue 8 open).")]
        public void TheTutorialsEventsReachTheAnalyticsStandIn()
        {
            var data = Player.NewDataFolder();
            Play(MenuTests.SignUp + "key enter\nwait 100\n", data);
            var id = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(data, "backend", "accounts")).Single());
            var events = File.ReadAllLines(Path.Combine(data, "posthog", "events.jsonl")).Select(line => JsonNode.Parse(line)).ToList();
            foreach (var name in new[] { "tutorial_start", "tutorial_step_start", "tutorial_exit" })
                Assert.Contains(events, e => (string)e["event"] == name && (string)e["distinct_id"] == "playfab:" + id);
        }

        [Fact]
        public void OnlyAnAccountTheBackendMarksAdminOpensTheAdminPagesAndTheirChangesHold()
        {
            var data = Player.NewDataFolder();
            var account = SignedUp(data);
            var settings = "wait 30\nfind Settings\nkey enter\nwait 10\nfind Admins\nscreen\n";
            Assert.DoesNotContain("Admins", Play(settings, data).Screen);
            var json = JsonNode.Parse(File.ReadAllText(account));
            json["readOnlyData"]["gameRole"] = new JsonObject { ["value"] = "admin", ["lastUpdated"] = DateTime.UtcNow, ["permission"] = "Private" };
            File.WriteAllText(account, json.ToJsonString());
            // Settings › Admins › Internet-Relayed Duels: one step right.
            var run = Play(settings + "key enter\nwait 10\nscreen\n" + Down(9) + "key right\nwait 5\nscreen\n", data);
            var screens = Screens(run);
            Assert.Contains("> Admins", screens[0]);
            Assert.Contains("Convocations", screens[1]);
            Assert.Contains("Always", screens[2]);
            Assert.Contains("\"Torrinex.Online.BeaconDuel.v1\": 2", File.ReadAllText(Path.Combine(data, "prefs.json")));
        }

        [Fact]
        public void TheCareerPageShowsTheServersCareer()
        {
            var data = Player.NewDataFolder();
            var account = SignedUp(data);
            // What the server writes after matches: 900 XP is level 3 (250 + 400 to reach it), 250 of 550 toward level 4.
            var career = "{\"version\":2,\"xp\":900,\"matches\":3,\"wins\":2,\"losses\":1,\"totals\":{\"goals\":7}}";
            var json = JsonNode.Parse(File.ReadAllText(account));
            json["readOnlyData"]["syrinor.career.v2"] = new JsonObject { ["value"] = career, ["lastUpdated"] = DateTime.UtcNow, ["permission"] = "Private" };
            File.WriteAllText(account, json.ToJsonString());
            // Settings › Results & Gifts.
            var run = Play("wait 30\nfind Settings\nkey enter\nwait 10\nfind Results & Gifts\nkey enter\nwait 20\nscreen\n", data);
            Assert.Contains("My Career", run.Screen);
            Assert.Contains("Level 3 · 250 / 550 XP to level 4", run.Screen);
            Assert.Contains("7 goals", run.Screen);
        }

        [Fact]
        public void TimePlayedInTheYardsDuelIsCountedInThePlayersLedger()
        {
            var data = Player.NewDataFolder();
            // Home › Training › Practice Yard › Bonus Round (as DuelTests), then a little flying.
            Play(MenuTests.SignUp + SkipTutorial + "key down\nwait 2\nkey enter\nwait 10\nkey down\nwait 2\nkey enter\nwait 10\n"
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 10)) + "key enter\nsleep 20\nhold w 60\nsleep 8\n", data, 180);
            var id = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(data, "backend", "accounts")).Single());
            var ledger = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "wizard-playtime-" + id + ".json")));
            Assert.InRange((double)ledger["tutorial"], 5, 60);
            Assert.Equal(0d, (double)ledger["ranked"]);
        }

        [Fact]
        public void AnOfferInTheRotationIsOpenedAndItsPurchaseIsRefusedUnpaid()
        {
            var data = Player.NewDataFolder();
            var account = SignedUp(data);
            // The store's catalog: one store row in its rotation window that sells the Brass Monocle for 300 sparks.
            var rotatesAt = DateTimeOffset.UtcNow.AddHours(3).ToUnixTimeMilliseconds();
            File.WriteAllText(Path.Combine(data, "backend", "catalog.json"), "[{\"Id\":\"store-rotation\",\"Type\":\"store\","
                + "\"CreatorEntity\":{\"Type\":\"title\",\"Id\":\"A7D3\"},\"AlternateIds\":[{\"Type\":\"FriendlyId\",\"Value\":\"stores/rotation\"}],"
                + "\"StartDate\":\"2026-01-01T00:00:00Z\",\"EndDate\":\"2099-01-01T00:00:00Z\",\"ItemReferences\":[{\"Id\":\"item-monocle\"}],"
                + "\"DisplayProperties\":{\"rotation\":{\"rotatesAt\":" + rotatesAt + "}}},"
                + "{\"Id\":\"item-monocle\",\"Type\":\"bundle\",\"CreatorEntity\":{\"Type\":\"title\",\"Id\":\"A7D3\"},"
                + "\"AlternateIds\":[{\"Type\":\"FriendlyId\",\"Value\":\"items/oddment.monocle\"}],\"DisplayProperties\":{\"schema\":0,\"itemId\":\"oddment.monocle\"},"
                + "\"PriceOptions\":{\"Prices\":[{\"Amounts\":[{\"ItemId\":\"sparks\",\"Amount\":300}]}]}}]");
            var json = JsonNode.Parse(File.ReadAllText(account));
            json["inventory"] = new JsonArray(new JsonObject { ["id"] = "sparks", ["amount"] = 500 });
            File.WriteAllText(account, json.ToJsonString());
            // Home › Collection, up to the Oddments tab; the first card, Buy, then Wear Now.
            var run = Play("wait 30\n" + Down(4) + "key enter\nwait 20\nkey up\nwait 3\nkey left\nwait 3\nkey enter\nwait 30\nscreen\n"
                + "key enter\nwait 20\nscreen\nkey down\nwait 3\nkey enter\nwait 20\nkey up\nwait 3\nkey enter\nwait 30\nscreen\n", data);
            var screens = Screens(run);
            Assert.Contains("> Brass Monocle", screens[0]);
            Assert.Contains("2h 59m", screens[0]);
            Assert.Contains("A lens on a brass chain, worn at the brim.", screens[1]);
            Assert.Contains("Buy   300", screens[1]);
            Assert.Contains("The purchase was not made. Your sparks are unchanged.", screens[2]);
            Assert.Equal(500, (int)JsonNode.Parse(File.ReadAllText(account))["inventory"][0]["amount"]);
        }

        [Fact]
        public void TheLeaderboardRatingHistoryAndGrimoireReadTheRankedBackend()
        {
            var data = Player.NewDataFolder();
            var id = Path.GetFileNameWithoutExtension(SignedUp(data));
            // What the ranked backend keeps after four rated wins (+16 each from 1000), and a rival ahead.
            var players = Path.Combine(data, "backend", "ranked", "players");
            Directory.CreateDirectory(players);
            var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var history = string.Join(",", Enumerable.Range(1, 4).Select(i => "{\"matchId\":\"m" + i + "\",\"at\":" + (at - (5 - i) * 3600000L)
                + ",\"version\":" + i + ",\"games\":" + i + ",\"placement\":3,\"before\":" + (984 + 16 * i) + ",\"after\":" + (1000 + 16 * i) + ",\"delta\":16,\"won\":true}"));
            File.WriteAllText(Path.Combine(players, id + ".json"), "{\"id\":\"" + id + "\",\"rating\":1064,\"games\":4,\"wins\":4,\"losses\":0,\"leaverUntil\":0,\"history\":[" + history + "]}");
            File.WriteAllText(Path.Combine(players, "AAAA000000000001.json"), "{\"id\":\"AAAA000000000001\",\"rating\":1120,\"games\":6,\"wins\":5,\"losses\":1,\"leaverUntil\":0,\"history\":[]}");
            // Home › Grimoire (the leaderboard), its Grimoire row, back, then Rating History.
            var run = Play("wait 30\n" + Down(3) + "key enter\nwait 20\nscreen\nkey up\nwait 3\nkey up\nwait 3\nkey enter\nwait 20\nscreen\n"
                + "key esc\nwait 10\nkey down\nwait 3\nkey enter\nwait 20\nscreen\n", data);
            var screens = Screens(run);
            Assert.Contains("Casual results", screens[0]);
            Assert.Contains("#2", screens[0]);
            Assert.Contains("2. Merlin (you)", screens[0]);
            Assert.Contains("Every sovereign who held the crown", screens[1]);
            Assert.Contains("1,064 RATING (+16)", screens[2]);
            Assert.Contains("1,048 RATING BECOMES RANKED", screens[2]);
        }

        static void CopyFolder(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }
    }
}
