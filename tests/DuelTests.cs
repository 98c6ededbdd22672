using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinex.Tests
{
    public class DuelTests
    {
        [Fact]
        public void TheYardsDuelStartsAndItsClockRuns()
        {
            var input = MenuTests.SignUp + "key down\nwait 2\nkey enter\nwait 20\n" // skip the tutorial: Home
                + "key down\nwait 2\nkey enter\nwait 10\n"                           // Training
                + "key down\nwait 2\nkey enter\nwait 10\n"                           // Practice Yard
                + string.Concat(Enumerable.Repeat("key down\nwait 2\n", 10))          // Bonus Round, under Duels
                + "key enter\nsleep 30\nscreen\nhold w 30\nsleep 10\nscreen\nquit\n";
            var run = Player.Start("", input, seconds: 240);
            Assert.False(run.TimedOut, run.Log);
            Assert.DoesNotContain("Exception:", run.Log);
            var clocks = Regex.Matches(run.Screen, @"(\d+) - (\d+)\s+(\d+):(\d\d)").Select(m => int.Parse(m.Groups[3].Value) * 60 + int.Parse(m.Groups[4].Value)).ToList();
            Assert.Equal(2, clocks.Count);
            Assert.True(clocks[1] < clocks[0], run.Screen);
        }
    }
}
