using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Torrinex.Tests
{
    public class MenuPagesTests
    {
        const string SkipTutorial = "key down\nwait 2\nkey enter\nwait 20\n";
        /// <summary>From Home with Play selected: Exit Game (the last of ten rows), then Confirm in the dialog.</summary>
        static readonly string ExitGame = Keys("down", 9) + "key enter\nwait 5\nkey right\nwait 2\nkey enter\nwait 600\n";

        static string Keys(string key, int times) => string.Concat(Enumerable.Repeat("key " + key + "\nwait 2\n", times));
        static string[] Screens(Run run) => run.Screen.Split("--- end ---");

        [Fact]
        public void AFirstRunIsWelcomedALaterOneStartsHomeAndExitGameEndsWithCodeZeroAfterSaving()
        {
            var data = Player.NewDataFolder();
            var first = Player.Start("", MenuTests.SignUp + "screen\n" + SkipTutorial + "screen\n" + ExitGame, data, 90);
            Assert.False(first.TimedOut, first.Log);
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("Welcome to Torrinex", Screens(first)[0]);
            Assert.Contains("> Play", Screens(first)[1]);

            var second = Player.Start("", "wait 20\nscreen\n" + ExitGame, data, 60);
            Assert.False(second.TimedOut, second.Log);
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("> Play", second.Screen);
            Assert.Contains("Exit Game", second.Screen);
            Assert.DoesNotContain("Welcome to Torrinex", second.Screen);
        }

        [Fact]
        public void KeysAndPadMoveConfirmAndGoBackCreditsOpenAndAMatchPauses()
        {
            var input = MenuTests.SignUp + SkipTutorial
                + "key down\nwait 2\nscreen\n"                              // 0: Training selected
                + "pad south\nwait 10\nscreen\n"                            // 1: the Training page
                + "pad east\nwait 10\nscreen\n"                             // 2: back on Home
                + "pad down\nwait 2\n" + Keys("down", 6) + "key enter\nwait 10\nscreen\n" // 3: Credits
                + "key esc\nwait 10\n" + Keys("up", 7) + "key enter\nwait 10\n"
                + Keys("down", 3) + "key enter\nwait 10\nkey enter\nsleep 5\n" // Free Play, King's Yard
                + "key esc\nwait 10\nscreen\n"                              // 4: Pause
                + "key enter\nwait 10\nscreen\n"                            // 5: back in the match
                + "pad east\nwait 10\nscreen\nquit\n";                      // 6: the pad's Pause
            var run = Player.Start("", input, seconds: 120);
            Assert.False(run.TimedOut, run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.DoesNotContain("Exception:", run.Log);
            var screens = Screens(run);
            Assert.Contains("> Training", screens[0]);
            Assert.Contains("Practice Yard", screens[1]);
            Assert.Contains("> Training", screens[2]);
            Assert.Contains("Credits", screens[3]);
            Assert.Contains("Thank you for playing.", screens[3]);
            Assert.Contains("> Continue", screens[4]);
            Assert.Contains("Pause", screens[4]);
            Assert.DoesNotContain("Continue", screens[5]);
            Assert.Contains("> Continue", screens[6]);
        }

        [Fact]
        public void SettingsChangedInTheMenuAreStillSetAfterARestart()
        {
            var data = Player.NewDataFolder();
            var change = MenuTests.SignUp + SkipTutorial + Keys("down", 6) + "key enter\nwait 10\n"   // Settings
                + "key down\nwait 2\nkey enter\nwait 5\nkey right\nwait 3\nkey esc\nwait 5\n"          // Preferences: Display Names
                + "key down\nwait 2\nkey enter\nwait 5\n"                                               // Controls
                + "key enter\nwait 5\nkey enter\nwait 3\nkey i\nwait 5\n"                               // Bind Buttons: Forward = I
                + "key right\nwait 2\nkey enter\nwait 3\npad north\nwait 5\nkey esc\nwait 5\n"          // and the pad's Forward = Y
                + "key down\nwait 2\nkey enter\nwait 5\nkey right\nwait 3\nkey esc\nwait 5\n"           // Sensitivity: follow response
                + "key down\nwait 2\nkey right\nwait 2\nkey down\nwait 2\nkey down\nwait 2\nkey right\nwait 2"
                + "\nkey down\nwait 2\nkey right\nwait 3\nkey esc\nwait 5\n"                            // Aim Assist, Connection Line, Input Overlay
                + "key down\nwait 2\nkey enter\nwait 5\nkey right\nwait 3\nkey esc\nwait 5\n"           // Camera: distance
                + "key down\nwait 2\nkey enter\nwait 5\nkey right\nwait 5\nkey esc\nwait 5\n"           // Display: mode, then leave...
                + "key down\nwait 2\nkey enter\nwait 5\nkey right\nwait 2\nkey enter\nwait 5\n"         // ...applied and kept
                + "key down\nwait 2\nkey enter\nwait 5\nkey down\nwait 2\nkey left\nwait 3\nkey esc\nwait 5\n" // Audio: duel sounds
                + Keys("down", 5) + "key enter\nwait 5\nkey right\nwait 3\nkey esc\nwait 5\n"          // Privacy: lead audience
                + "key esc\nwait 10\n" + Keys("up", 6) + ExitGame;
            var first = Player.Start("", change, data, 120);
            Assert.False(first.TimedOut, first.Log);
            Assert.Equal(0, first.ExitCode);
            // The pad's binding is kept in the prefs under the control scheme's profile.
            Assert.Matches(@"""Torrinex\.Controls\.v1\.(Stakes\.)?Pad\.Forward"":\s*""(<|\\u003C)Gamepad(>|\\u003E)/buttonNorth""", File.ReadAllText(Path.Combine(data, "prefs.json")));

            var look = "wait 20\n" + Keys("down", 6) + "key enter\nwait 10\n"
                + "key down\nwait 2\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\n"      // 0: Preferences
                + "key down\nwait 2\nkey enter\nwait 5\nscreen\n"                        // 1: Controls
                + "key enter\nwait 5\nscreen\nkey esc\nwait 5\n"                         // 2: Bind Buttons
                + "key down\nwait 2\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\nkey esc\nwait 5\n" // 3: Sensitivity
                + "key down\nwait 2\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\n"      // 4: Camera
                + "key down\nwait 2\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\n"      // 5: Display
                + "key down\nwait 2\nkey enter\nwait 5\nscreen\nkey esc\nwait 5\n"      // 6: Audio
                + Keys("down", 5) + "key enter\nwait 5\nscreen\nquit\n";                // 7: Privacy
            var second = Player.Start("", look, data, 60);
            Assert.False(second.TimedOut, second.Log);
            Assert.DoesNotContain("Exception:", first.Log + second.Log);
            var screens = Screens(second);
            Assert.Contains("Names and titles", screens[0]);
            Assert.Contains("Strong", screens[1]);
            Assert.Contains("Hidden", screens[1]);
            Assert.Matches(@"Input Overlay\s+On", screens[1]);
            Assert.Contains("Forward   I", screens[2]);
            Assert.Contains("Sneak   Default   LS", screens[2]);   // the pad column names the bound button
            Assert.Contains("Follow response   0.40", screens[3]);
            Assert.Contains("Distance   6.8", screens[4]);
            Assert.Contains("Windowed", screens[5]);
            Assert.Contains("Duel sounds   95%", screens[6]);
            Assert.Matches(@"Lead Audience\s+Friends", screens[7]);
        }
    }
}
