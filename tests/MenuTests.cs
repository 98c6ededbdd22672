using System.IO;
using System.Linq;
using Xunit;

namespace Torrinex.Tests
{
    public class MenuTests
    {
        /// <summary>Create Account from the sign-in gate: Merlin, merlin@example.com, sorcery-2026; ends on Welcome.</summary>
        public const string SignUp = "wait 20\nkey down\nwait 2\nkey enter\nwait 5\n"
            + "key enter\nwait 3\ntype Merlin\nwait 2\nkey enter\nwait 3\n"
            + "key down\nwait 2\nkey enter\nwait 3\ntype merlin@example.com\nwait 2\nkey enter\nwait 3\n"
            + "key down\nwait 2\nkey enter\nwait 3\ntype sorcery-2026\nwait 2\nkey enter\nwait 3\n"
            + "key down\nwait 2\nkey enter\nwait 30\n";

        [Fact]
        public void StartShowsTheSignInGateAndTheKeysMoveTheSelection()
        {
            var run = Player.Start("", "wait 20\nscreen\nkey down\nwait 3\nscreen\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\nscreen\nquit\n");
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            var screens = run.Screen.Split("--- end ---");
            Assert.Contains("> Log In", screens[0]);
            Assert.Contains("Sign in before entering Torrinex.", screens[0]);
            Assert.Contains("> Create Account", screens[1]);
            Assert.Contains("[____] Type email", screens[2]);
            Assert.Contains("Sign in before entering Torrinex.", screens[3]);
        }

        [Fact]
        public void ANewAccountFromTheMenuIsKeptByTheBackendAndWelcomedThenHome()
        {
            var data = Player.NewDataFolder();
            var run = Player.Start("", SignUp.Replace("sorcery-2026\nwait 2\nkey enter\nwait 3\n", "sorcery-2026\nwait 2\nkey enter\nwait 3\nscreen\n")
                + "screen\nkey down\nwait 2\nkey enter\nwait 20\nscreen\nquit\n", data);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            var screens = run.Screen.Split("--- end ---");
            Assert.Contains("[************]", screens[0]);
            Assert.Contains("Welcome to Torrinex", screens[1]);
            Assert.Contains("> Play", screens[2]);
            Assert.Contains("Exit Game", screens[2]);
            var accounts = Path.Combine(data, "backend", "accounts");
            var account = Directory.GetFiles(accounts).Select(File.ReadAllText).Single(a => a.Contains("merlin@example.com"));
            Assert.DoesNotContain("sorcery-2026", account);
        }
    }
}
