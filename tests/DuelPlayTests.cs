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
    }
}
