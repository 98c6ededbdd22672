using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinex.Tests
{
    public class DuelPlayTests
    {
        // From the sign-in gate: a new account, the tutorial skipped, Home -> Play -> Duel (the Duel setup page).
        const string ToDuelSetup = MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\n"
            + "key enter\nwait 10\nkey down\nwait 2\nkey down\nwait 2\nkey enter\nwait 10\n";

        static string[] Screens(Run run) => run.Screen.Split("--- end ---");

        static (int, int)[] Scores(Run run) =>
            Regex.Matches(run.Screen, @"(\d+) - (\d+)\s+\d+:\d\d").Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToArray();

        [Fact]
        public void ADuelAgainstABotFromTheSetupPageIsScoredAndEndsOnTheResults()
        {
            var input = ToDuelSetup
                + "key down\nwait 2\nkey right\nwait 3\nscreen\nkey left\nwait 3\nscreen\n"   // Bot team size: 1v2, back to 1v1
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 5)) + "key enter\nsleep 6\n"
                + "hold w 30\n"
                + string.Concat(Enumerable.Repeat("key space\nsleep 2\nscreen\n", 70))    // space skips the goal replays
                + "quit\n";
            var run = Player.Start("", input, seconds: 330);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("Local Duel", screens[0]);
            Assert.Contains("1v2", screens[0]);
            Assert.Contains("1v1", screens[1]);
            // The bot plays: goals change the score, and at eight goals the mercy rule ends the match.
            Assert.Contains(Scores(run), s => s.Item1 + s.Item2 > 0);
            var results = screens.FirstOrDefault(s => s.Contains("ended early by the mercy rule"));
            Assert.True(results != null, run.Screen);
            Assert.Contains("Defeat", results);
            Assert.Matches(@"THEIR TEAM\s+8", results);
            Assert.Contains("No XP for this match.", results);
            Assert.Contains("Play Again", results);
        }

        [Fact]
        public void ASecondPlayerOnTheSecondGamepadDuelsOnASplitScreen()
        {
            var input = ToDuelSetup
                + "key right\nwait 3\nscreen\n"                                               // Opponent: 2nd player
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 4)) + "key enter\nsleep 8\nscreen\n"
                + "stick left 0 1 60 1\npad lt 30 1\nsleep 6\nscreen\nquit\n";
            var run = Player.Start("", input, seconds: 240);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("2nd player · controller", screens[0]);
            Assert.DoesNotContain("Bot team size", screens[0]);
            // Both players are on the court (their name tags), nobody else; no bot scores while they play.
            foreach (var screen in screens.Skip(1).Take(2))
            {
                Assert.Contains("Merlin", screen);
                Assert.Contains("Player 2", screen);
                Assert.DoesNotContain("Player 3", screen);
            }
            Assert.All(Scores(run), s => Assert.Equal((0, 0), s));
            Assert.True(Scores(run).Length == 2, run.Screen);
        }

        [Fact(Skip = "Since the training prompt stopped counting as a pause, the first duel's opening card (The Duel / First to score wins) is not shown; its end needs the player to score (issue 5 open).")]
        public void TheFirstDuelOpensWithItsArrivalAndTheGuideLeavesTheGoalToThePlayer()
        {
            var input = MenuTests.SignUp + "screen\nkey down\nwait 2\nkey enter\nwait 20\nscreen\n"   // Welcome, then skip to Home
                + "find Training\nkey enter\nwait 10\nfind Practice Yard\nkey enter\nwait 10\n"      // Training, Practice Yard
                + "find Bonus Round\nkey enter\nsleep 4\nscreen\n"                                 // Bonus Round
                + string.Concat(Enumerable.Repeat("sleep 5\nscreen\n", 6))
                + "key esc\nwait 10\nscreen\nquit\n";
            var run = Player.Start("", input, seconds: 240);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("Welcome to Torrinex", screens[0]);
            Assert.Contains("Score your first goal against the Apprentice.", screens[1]);
            // The opening card, shown while the duel starts.
            Assert.Contains(screens.Skip(2), s => s.Contains("The Duel") && s.Contains("First to score wins"));
            // The guide plays the ember but holds its shots: the first goal is the player's to score, and the clock runs.
            var clocks = Regex.Matches(run.Screen, @"0 - 0\s+(\d+):(\d\d)").Select(m => int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value)).ToList();
            Assert.Equal(7, clocks.Count);
            Assert.True(clocks[clocks.Count - 1] < clocks[0], run.Screen);
            Assert.Contains("Repeat Duel", screens[screens.Length - 2]);
        }

        [Fact]
        public void TheLearnedOpponentFlagStartsADuelAgainstTheModelForAnAdmin()
        {
            var data = Player.NewDataFolder();
            var first = Player.Start("", MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\nquit\n", data);
            Assert.Equal(0, first.ExitCode);
            // The backend stand-in marks the account admin (the learned opponent is for admins only).
            var file = System.IO.Directory.GetFiles(System.IO.Path.Combine(data, "backend", "accounts")).Single();
            var account = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(file));
            account["readOnlyData"]["gameRole"] = new System.Text.Json.Nodes.JsonObject { ["value"] = "admin" };
            System.IO.File.WriteAllText(file, account.ToJsonString());
            var run = Player.Start("--learned-opponent", "wait 30\nsleep 15\nscreen\nquit\n", data, 180);
            Assert.False(run.TimedOut, run.Log);
            Assert.Contains("[Wizard] learned opponent foot match active: 193 observation inputs", run.Log);
            Assert.DoesNotContain("learned opponent unavailable", run.Log);
            Assert.DoesNotContain("inference aborted", run.Log);
            Assert.Matches(@"\d+ - \d+\s+\d:\d\d", run.Screen);
        }

        [Fact]
        public void TheGuidePageShowsTheStakesControls()
        {
            var input = MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\n"
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 6)) + "key enter\nwait 10\n"   // Settings
                + "key down\nwait 2\nkey down\nwait 2\nkey enter\nwait 10\n"                          // Controls
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 6)) + "key enter\nwait 10\nscreen\n" // Controller Layout
                + "key down\nwait 2\nkey down\nwait 2\nkey down\nwait 2\nscreen\nquit\n";
            var run = Player.Start("", input);
            Assert.False(run.TimedOut, run.Log);
            var screens = Screens(run);
            Assert.Contains("Controller Layout", screens[0]);
            foreach (var rule in new[] { "Learn the Basics", "Moving", "The Ember", "Striking", "Scoring" })
                Assert.Contains(rule, screens[0]);
            Assert.Contains("> The Ember", screens[1]);
        }
    }
}
