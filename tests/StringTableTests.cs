using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinex.Tests
{
    public class StringTableTests
    {
        // What a screen must not show: an accessor or member name (camelCase, joined words, snake_case), a call, or an
        // unfilled format placeholder. Real names that look like that (PlayStation, the PgUp/PgDn keys) stay allowed.
        static readonly Regex RawName = new Regex(
            @"\b(?!(?:PlayStation|PgUp|PgDn)\b)(?:[a-z]+[A-Z]\w*|[A-Z][a-z]+(?:[A-Z][a-z]+)+|[A-Za-z]+_[A-Za-z_]+)\b|\w\(\)|\{\d");

        static string[] Screens(Run run) => run.Screen.Split("--- end ---").Where(s => s.Contains("--- screen ---")).ToArray();

        static void ReadsAsTheGame(string screen)
        {
            var raw = RawName.Matches(screen).Select(m => m.Value).ToArray();
            Assert.True(raw.Length == 0, "raw names " + string.Join(", ", raw) + " on\n" + screen);
        }

        [Fact]
        public void HomeSettingsAndItsPagesReadWithNoRawNames()
        {
            string Down(int n) => string.Concat(System.Linq.Enumerable.Repeat("key down\nwait 2\n", n));
            var run = Player.Start("", MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\nscreen\n"
                + "find Settings\nkey enter\nwait 8\nscreen\n"                        // Settings
                + "find Camera\nkey enter\nwait 8\nscreen\nfind Chase distance\nscreen\n" // Camera, its orbit and chase rows
                + "key esc\nwait 8\nkey up\nwait 2\nkey enter\nwait 8\nscreen\nquit\n"); // Controls
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            var screens = Screens(run);
            Assert.Equal(5, screens.Length);
            Assert.Contains("> Play", screens[0]);
            Assert.Contains("Check for updates", screens[1]);
            Assert.Contains("How far behind your wizard the camera sits.", screens[2]);
            Assert.Contains("> Chase distance   6.0 m", screens[3]);
            Assert.Contains("Bind Buttons", screens[4]);
            foreach (var screen in screens) ReadsAsTheGame(screen);
        }

        [Fact]
        public void TheSignInGateAndItsPagesReadWithNoRawNames()
        {
            var run = Player.Start("", "wait 20\nscreen\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\nkey down\nwait 2\nkey enter\nwait 5\nscreen\nquit\n");
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            var screens = Screens(run);
            Assert.Equal(3, screens.Length);
            Assert.Contains("Log In", screens[1]);
            Assert.Contains("Create Account", screens[2]);
            foreach (var screen in screens) ReadsAsTheGame(screen);
        }

        [Fact]
        public void TheNoTutorialGateFlagLetsANewAccountStraightHome()
        {
            var run = Player.Start("-noTutorialGate", MenuTests.SignUp + "screen\nquit\n");
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("> Play", run.Screen);
            Assert.DoesNotContain("Welcome to Torrinex", run.Screen);
            Assert.DoesNotContain("[TutorialGate] decided", run.Log);
        }
    }
}
