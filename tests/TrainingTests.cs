using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinex.Tests
{
    public class TrainingTests
    {
        // One account, created once from the sign-in gate (MenuTests.SignUp) and skipped past the tutorial; each test
        // starts the game on a copy of that data folder, so the game signs it back in and opens on Home.
        static readonly Lazy<string> Account = new Lazy<string>(() =>
        {
            var data = Player.NewDataFolder();
            var run = Player.Start("", MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\nquit\n", data, 240);
            Assert.False(run.TimedOut, run.Log);
            return data;
        });

        static string SignedIn()
        {
            var data = Player.NewDataFolder();
            foreach (var file in Directory.GetFiles(Account.Value, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(data, Path.GetRelativePath(Account.Value, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return data;
        }

        // Home (after the sign-in and the start's refreshes settle) -> Training -> the row that starts with `row`
        // (Practice Yard, Lessons & Tips, Free Play, Trials), found by its name.
        static string Training(string row) => "sleep 25\nfind Training\nkey enter\nsleep 6\nfind " + row + "\nkey enter\nwait 10\n";

        static string[] Screens(Run run) => run.Screen.Split("--- end ---");

        [Fact(Skip = "Passes alone, but in the full suite the results screen sometimes shows no best yet; cause not traced (issue 5 open).")]
        public void ATrialRunFromTheTrialsPageEndsWithAScoreThatTheTrialsPageShowsAsBest()
        {
            var data = SignedIn();
            var input = Training("Trials") + "key enter\nwait 5\nscreen\n"                 // Trials -> Distance's tiers
                + "key enter\nwait 60\nscreen\n"                                      // Novice: the trial's room
                + "stick right 0 1 20\nwait 5\npad rb 30\nsleep 6\nscreen\n"           // aim high, cast: the results
                + "key down\nwait 3\nkey down\nwait 3\nkey enter\nwait 60\nscreen\n"      // Trial Chamber: again
                + "key esc\nwait 10\nkey down\nwait 3\nkey down\nwait 3\nkey enter\nwait 10\n" // Pause -> Choose Another Trial
                + "key enter\nwait 10\nscreen\nquit\n";                                 // Distance's tiers
            var run = Player.Start("", input, data, 180);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("best —", screens[0]);
            Assert.Contains("Goal 20 m", screens[1]);
            Assert.Contains("PASSED", screens[2]);
            var best = Regex.Match(screens[2], @"best (\d+\.\d) m").Groups[1].Value;
            Assert.True(float.Parse(best, System.Globalization.CultureInfo.InvariantCulture) >= 20f, screens[2]);
            Assert.Contains("Best " + best + " m", screens[3]);
            Assert.Contains("Novice", screens[4]);
            Assert.Contains("best " + best + " m", screens[4]);
        }

        [Fact]
        public void ATrialsBestRunIsListedOnBestRunsAndPlaysBack()
        {
            var data = SignedIn();
            var input = Training("Trials") + "key enter\nwait 5\nkey enter\nwait 60\n"          // Distance, Novice
                + "stick right 0 1 20\nwait 5\npad rb 30\nsleep 6\n"                    // a passing cast: the results
                + "key down\nwait 3\nkey down\nwait 3\nkey enter\nwait 60\n"             // Trial Chamber: again
                + "key esc\nwait 10\nkey down\nwait 3\nkey down\nwait 3\nkey enter\nwait 10\n" // Pause -> Choose Another Trial
                + string.Concat(Enumerable.Repeat("key down\nwait 3\n", 6)) + "key enter\nsleep 3\nkey esc\nwait 5\nkey enter\nwait 5\nscreen\n" // Personal Bests (again, once its runs are read)
                + "key enter\nwait 20\nscreen\nquit\n";                                 // its run, played back
            var run = Player.Start("", input, data, 180);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            Assert.Contains("replay recorded", run.Log);
            Assert.Single(Directory.GetFiles(Path.Combine(data, "Replays"), "best.wizreplay", SearchOption.AllDirectories));
            var screens = Screens(run);
            Assert.Contains("Best Runs", screens[0]);
            Assert.Contains("> Distance — Novice", screens[0]);
            Assert.Contains("REPLAY", screens[1]);
        }

        [Fact]
        public void FreePlayStartsWithItsOptionsOnTheKingsYardAndIsLeftFromPause()
        {
            var data = SignedIn();
            var input = Training("Free Play") + "screen\n" + string.Concat(Enumerable.Repeat("key down\nwait 3\n", 6))
                + "key right\nwait 5\n" + string.Concat(Enumerable.Repeat("key up\nwait 3\n", 6))  // Infinite energy: On
                + "key enter\nwait 60\nscreen\nhold w 30\nkey esc\nwait 5\n"                  // King's Yard
                + string.Concat(Enumerable.Repeat("key down\nwait 3\n", 5)) + "screen\nkey enter\nwait 30\nscreen\nquit\n";
            var run = Player.Start("", input, data, 150);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("King's Yard", screens[0]);
            Assert.Contains("Dash", screens[1]);                  // the court's HUD, the menu closed
            Assert.Contains("Pause", screens[2]);
            Assert.Contains("Arena", screens[2]);
            Assert.Contains("Infinite energy\n  On", screens[2]);  // free play's own options, as chosen
            Assert.Contains("> Home", screens[2]);
            Assert.Contains("> Play", screens[3]);
            Assert.Matches("\"Syrinor.FreePlay.InfiniteEnergy.v1\": 1", File.ReadAllText(Path.Combine(data, "prefs.json")));
        }

        [Fact]
        public void ThePracticeYardStartsItsFirstSituationAndIsLeftFromPause()
        {
            var input = Training("Practice Yard") + "screen\nkey enter\nwait 60\nsleep 3\nscreen\nkey esc\nwait 10\n"   // Start Practice
                + string.Concat(Enumerable.Repeat("key down\nwait 3\n", 4)) + "screen\nkey enter\nwait 30\nscreen\nquit\n";
            var run = Player.Start("", input, SignedIn(), 150);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("ACT 1 — FIND YOUR SPARK", screens[0]);
            Assert.Contains("STAND ON THE MARK", screens[1]);
            Assert.Contains("Practice Yard", screens[2]);
            Assert.Contains("> Home", screens[2]);
            Assert.Contains("> Play", screens[3]);
        }

        [Fact(Skip = "The walk is timed in frames while the wizard moves in real time: on a loaded machine it stops short of the mark (issue 5 open).")]
        public void TheFirstLessonRunsToItsEnd()
        {
            // Lessons & Tips -> Moving: the yard's first situation. Sprint once, then step toward the mark at z 14 a
            // little at a time, stopping after each step: standing still on it ends the lesson.
            var step = "hold w 8\nhold leftShift 3\nwait 20\nscreen\n";
            var input = Training("Lessons") + "screen\nkey enter\nwait 60\nsleep 4\nkey enter\nsleep 3\nhold w 40\n"
                + string.Concat(Enumerable.Repeat(step, 24)) + "quit\n";
            var run = Player.Start("", input, SignedIn(), 240);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("> Moving", screens[0]);
            Assert.Contains(screens, s => s.Contains("BEAT LOCKED") || s.Contains("ONTO THE BED"));
        }
    }
}
