using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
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

        // The running game's tuning inbox answers a failed request again when the tool sends it once more.
        [Fact]
        public void TheTuningInboxAnswersAFailedRequestSentAgain()
        {
            var data = Player.NewDataFolder();
            string inbox = Path.Combine(data, "tuning-inbox.json"), receipt = Path.Combine(data, "tuning-receipt.json");
            File.WriteAllText(inbox, "{\"id\":\"r1\",\"ruleset\":\"Classic\",\"note\":\"first\",\"labels\":[\"x\"],\"values\":[1]}");
            var game = Task.Run(() => Player.Start("", "sleep 10\nquit\n", data));
            bool Answered(string note) => File.Exists(receipt) && File.ReadAllText(receipt).Contains("\"note\": \"" + note + "\"");
            var clock = Stopwatch.StartNew();
            while (!Answered("first") && clock.Elapsed.TotalSeconds < 60) Thread.Sleep(200);
            File.WriteAllText(inbox, "{\"id\":\"r1\",\"ruleset\":\"Stakes\",\"note\":\"again\",\"labels\":[\"x\"],\"values\":[1]}");
            var run = game.Result;
            Assert.False(run.TimedOut, run.Log);
            Assert.True(Answered("again"), File.Exists(receipt) ? File.ReadAllText(receipt) : run.Log);
        }
    }
}
