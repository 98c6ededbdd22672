using Xunit;

namespace Torrinex.Tests
{
    public class MenuTests
    {
        // A1 as far as it runs while the hidden strings read their placeholder: the game starts, builds the world and
        // the menu, opens on the sign-in gate, and a quit ends it with code 0.
        [Fact]
        public void StartShowsTheSignInGateAndQuitEndsWithCodeZero()
        {
            var run = Player.Start("", "wait 20\nscreen\nquit\n");
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Sign in before entering Torrinex.", run.Screen);
        }
    }
}
