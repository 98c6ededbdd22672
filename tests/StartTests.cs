using Xunit;

namespace Torrinex.Tests
{
    public class StartTests
    {
        [Fact]
        public void BackgroundPaceSelfTestLogsItsUnfocusedFrameRate()
        {
            var run = Player.Start("-backgroundPaceSelfTest", "focus off\nsleep 4\nquit\n");
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Matches(@"\[BackgroundPace\] \d+\.\dfps unfocused", run.Log);
        }
    }
}
