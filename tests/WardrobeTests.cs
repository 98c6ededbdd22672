using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Torrinex.Tests
{
    public class WardrobeTests
    {
        // Home -> Collection (the fifth row).
        const string OpenCollection = "wait 30\nkey down\nkey down\nkey down\nkey down\nwait 2\nkey enter\nwait 40\n";

        /// <summary>Creates Merlin's account from the menu, skips the tutorial, quits; returns the backend account file.</summary>
        static string NewAccount(string data)
        {
            var run = Player.Start("", MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\nquit\n", data);
            Assert.False(run.TimedOut, run.Log);
            return Directory.GetFiles(Path.Combine(data, "backend", "accounts")).Single();
        }

        [Fact]
        public void TheCollectionEquipsAnOwnedPieceKeepsItAndTheSkinAcrossARestartAndNeverAnUnownedOne()
        {
            var data = Player.NewDataFolder();
            var file = NewAccount(data);
            // The account owns the cat scarf; its saved look names the pennant, which it does not own.
            var account = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            account["inventory"] = new JsonArray(new JsonObject { ["id"] = "oddment.slinky-cat", ["amount"] = 1 });
            account["userData"]!["oddments.look.v1"] = new JsonObject
            {
                ["value"] = "{\"version\":1,\"owned\":[],\"equipped\":[\"oddment.flight-pennant\"]}",
                ["lastUpdated"] = "2026-12-10T20:00:00Z", ["permission"] = "Private",
            };
            File.WriteAllText(file, account.ToJsonString());

            // Enter on the card reaches its actions; Enter on Cast Costume wears it. Then the Skin tab: Moss, Save.
            var run = Player.Start("", OpenCollection + "screen\nkey enter\nwait 3\nkey enter\nwait 20\nscreen\n"
                + "key tab\nwait 3\nkey tab\nwait 3\nkey tab\nwait 10\nkey right\nwait 3\nkey right\nwait 3\nkey enter\nwait 3\nkey right\nwait 3\nkey enter\nwait 5\nscreen\nquit\n", data);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            var screens = run.Screen.Split("--- end ---");
            Assert.Contains("1 owned", screens[0]);
            Assert.Contains("Slinky Cat Scarf", screens[0]);
            Assert.DoesNotContain("Flight Pennant", screens[0]);
            Assert.DoesNotContain("EQUIPPED", screens[0]);
            Assert.DoesNotContain("PREVIEW NOT AVAILABLE", run.Screen);
            Assert.DoesNotContain("Wardrobe preview unavailable", run.Log);
            Assert.Contains("EQUIPPED", screens[1]);
            Assert.Contains("Wardrobe saved.", screens[1]);
            Assert.Contains("Hue   70°", screens[2]);
            Assert.Contains("Torrinex.Appearance.Skin.v1\": \"70.55.25\"", File.ReadAllText(Path.Combine(data, "prefs.json")));

            var look = JsonNode.Parse(File.ReadAllText(file))!["userData"]!["oddments.look.v1"]!["value"]!.GetValue<string>();
            Assert.Contains("oddment.slinky-cat", look);
            Assert.DoesNotContain("oddment.flight-pennant", look);

            // After a restart the piece is still worn.
            run = Player.Start("", OpenCollection + "screen\nquit\n", data);
            Assert.False(run.TimedOut, run.Log);
            Assert.Contains("EQUIPPED", run.Screen);
            Assert.Contains("Equipped", run.Screen);
        }

        [Fact]
        public void TheSyrinorRenderWorkerRendersACastFromItsRequestAndExits()
        {
            var data = Player.NewDataFolder();
            var cast = Path.Combine(data, "cast");
            var output = Path.Combine(data, "render");
            Directory.CreateDirectory(cast);
            // A small box cap in the plain Syrinor mesh format.
            var positions = new System.Collections.Generic.List<float>();
            var normals = new System.Collections.Generic.List<float>();
            var uvs = new System.Collections.Generic.List<float>();
            var triangles = new System.Collections.Generic.List<int>();
            int[][] axes = { new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 } };
            foreach (var a in axes)
                foreach (var side in new[] { -1f, 1f })
                {
                    int first = positions.Count / 3;
                    foreach (var (u, v) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                    {
                        var p = new float[3]; var n = new float[3];
                        p[a[0]] = side; p[a[1]] = u; p[a[2]] = v; n[a[0]] = side;
                        positions.AddRange(new[] { p[0] * .1f, p[1] * .08f + .1f, p[2] * .1f });
                        normals.AddRange(n);
                        uvs.AddRange(new[] { (u + 1) / 2, (v + 1) / 2 });
                    }
                    triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            var mesh = new { parts = new[] { new { name = "crown", positions, normals, uvs, color = new[] { .8f, .6f, .2f, 1f }, triangles, smoothness = .4f, metallic = .2f } } };
            File.WriteAllText(Path.Combine(cast, "syrinor-mesh.json"), JsonSerializer.Serialize(mesh));
            var request = Path.Combine(data, "request.json");
            File.WriteAllText(request, JsonSerializer.Serialize(new { input = cast, output, thumbnail = "", turntables = false }));

            var run = Player.Start("-batchmode -syrinorRender " + request, "", data);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(Path.Combine(output, "render-complete.txt")), run.Log);
            foreach (var view in new[] { "view-front.png", "view-three-quarter.png", "view-side.png", "view-back.png", "underside.png" })
                Assert.True(new FileInfo(Path.Combine(output, view)).Length > 0, view);
        }

        [Fact]
        public void TheProtectionProbeRebuildsACastFromProtectedContentAndRejectsACorruptedByte()
        {
            var run = Player.Start("-batchmode --torrinex-protection-probe", "", Player.NewDataFolder());
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("TorrinexContentProtectionProbe:PASS", run.Log);
        }

        /// <summary>Player.Start with the casting service pointed at the forge stand-in: the game's Resources copied with
        /// the service enabled at that address (TORRINEX_RESOURCES) and TORRINEX_CASTING_URL naming it.</summary>
        static Run StartWithForge(string input, string data)
        {
            var url = "http://127.0.0.1:" + new System.Random().Next(18800, 18999);
            var resources = Path.Combine(data, "Resources");
            foreach (var file in Directory.GetFiles(Path.Combine(System.AppContext.BaseDirectory, "Resources"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(resources, Path.GetRelativePath(Path.Combine(System.AppContext.BaseDirectory, "Resources"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
            }
            File.WriteAllText(Path.Combine(resources, "Cloud", "CollectibleService.json"), JsonSerializer.Serialize(new { enabled = true, url }));
            var info = new ProcessStartInfo(Player.Executable, "")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            info.Environment["TORRINEX_DATA"] = data;
            info.Environment["TORRINEX_BACKEND_DIR"] = Path.Combine(data, "backend");
            info.Environment["TORRINEX_SERVICES_DIR"] = Path.Combine(data, "services");
            info.Environment["TORRINEX_POSTHOG_DIR"] = Path.Combine(data, "posthog");
            info.Environment["TORRINEX_RESOURCES"] = resources;
            info.Environment["TORRINEX_CASTING_URL"] = url;
            using var process = Process.Start(info)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var run = new Run();
            if (!process.WaitForExit(120_000)) { run.TimedOut = true; process.Kill(true); process.WaitForExit(); }
            run.ExitCode = process.ExitCode;
            run.Screen = stdout.Result;
            run.Log = stderr.Result;
            return run;
        }

        [Fact]
        public void TheForgeCastsAPaidIncantationAndTheGameReceivesTheVerifiedRelic()
        {
            var data = Player.NewDataFolder();
            var account = Path.GetFileNameWithoutExtension(NewAccount(data));
            // An incantation already paid for at the forge, still forming.
            var orders = Path.Combine(data, "backend", "casting", account);
            Directory.CreateDirectory(orders);
            File.WriteAllText(Path.Combine(orders, "jobs.json"), "[{\"id\":\"a1b2c3d4e5f60718\",\"requestId\":\"r-1\",\"blurb\":\"a tall golden hat with stars\",\"title\":\"A Tall Golden Hat\",\"status\":\"accepted\",\"created\":0,\"revealed\":false}]");

            var run = StartWithForge("wait 90\nscreen\nquit\n", data);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Your Syrinor is ready.", run.Screen);
            Assert.Contains("Syrinoring · Casting Hall", run.Screen);
            // The forge cast a mesh from the incantation; the game checked it against the manifest and keeps it protected.
            Assert.Contains("ready_for_viewing", File.ReadAllText(Path.Combine(orders, "jobs.json")));
            var color = JsonNode.Parse(File.ReadAllText(Path.Combine(orders, "a1b2c3d4e5f60718", "syrinor-mesh.json")))!["parts"]![0]!["color"]!.AsArray();
            Assert.Equal(.85, color[0]!.GetValue<double>(), 2); // golden, as the incantation asked
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "Syrinor", "a1b2c3d4e5f60718")));
            var save = File.ReadAllText(Path.Combine(data, "syrinor-account-" + account + ".json"));
            Assert.Contains("\"complete\"", save);
            Assert.Contains("\"downloaded\"", save);
        }
    }
}
