/*
 * Runs an automated two-process test that checks a guest ends up with the host's hoop mode and
 * time of day even when the guest picked different ones. Prepare must run first: it saves the
 * player's choices and sets opposite ones on host and guest. Run checks the room offer, the live
 * scene and the pendulum, logs the hoop position for six seconds so the two processes' logs can be
 * compared, and checks the match is still running. Finish restores the saved choices and quits
 * with exit code 0 or 1.
 */
using System.Collections;
using System.Collections.Generic;

namespace Torrinex
{
    // Checks that the host's hoop mode and time of day reach a guest that chose otherwise.
    internal static class HoopSyncNetworkCheck
    {
        static int previousHoops;
        static int previousTime;

        public static void Prepare(bool host)
        {
            // Saved so Finish can restore the player's own settings; without Prepare, Finish would
            // restore 0 for both.
            previousHoops = (int)HoopModes.Selected;
            previousTime = (int)TimesOfDay.Selected;

            HoopModes.Selected = host ? HoopMode.Pendulum : HoopMode.Fixed;
            TimesOfDay.Selected = host ? TimeOfDay.Night : TimeOfDay.Morning;
        }

        public static IEnumerator Run(OnlineRoom room, bool host)
        {
            var courtyard = room.World;
            var trials = courtyard.Trials;
            var ok = true;

            // Fails before any scene check if the offer is missing or carries other values than
            // the host set.
            if (room.Config == null || room.Config.hoops != (int)HoopMode.Pendulum
                                    || room.Config.timeOfDay != (int)TimeOfDay.Night)
            {
                Finish(false, "the offer did not reach the client with the host's state");
                yield break;
            }

            var night = Courtyard.TimeOfDayInForce == TimeOfDay.Night
                        && courtyard.DayLook.time == TimeOfDay.Night;
            // On a guest this is true only while its saved time of day is still Morning, which
            // shows the host's state was applied to the scene without overwriting the guest's own
            // preference.
            var hoopsOn = host || TimesOfDay.Selected == TimeOfDay.Morning;
            var clock = trials.DuelGoalFrame(0).GetComponent<PendulumHoop>();
            var swinging = trials.Hoops == HoopMode.Pendulum && clock != null;
            UnityEngine.Debug.Log($"{nameof(HoopSyncNetworkCheck)}: offered state night={night} hoops on={hoopsOn} swinging={swinging}");
            // Non-short-circuit &, so each part is evaluated; the log line above already showed
            // each one.
            ok &= night & hoopsOn & swinging;
            if (clock == null)
            {
                Finish(false, "the goal frame has no pendulum hoop");
                yield break;
            }

            // Real time, so the six-second sampling is not affected by time scale.
            var deadline = UnityEngine.Time.realtimeSinceStartup + 6f;
            while (UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                UnityEngine.Debug.Log($"{nameof(HoopSyncNetworkCheck)}: t={System.DateTime.UtcNow.Ticks / System.TimeSpan.TicksPerMillisecond} match={trials.MatchClock:0.000} hoop.x={clock.transform.position.x:0.000} hoop.y={clock.transform.position.y:0.000}");
                yield return new UnityEngine.WaitForSecondsRealtime(0.25f);
            }

            // More than 3 s of match time after the sampling shows the match kept running.
            ok &= trials.Match.Elapsed > 3f;
            UnityEngine.Debug.Log($"{nameof(HoopSyncNetworkCheck)}: match alive={trials.Match.Elapsed > 3f} elapsed={trials.Match.Elapsed:0.000}");

            // A guest lingers past the host's own exit.
            yield return new UnityEngine.WaitForSecondsRealtime(host ? 0.2f : 1.0f);

            Finish(ok, "hoop mode, time of day and match clock");
        }

        static void Finish(bool passed, string detail)
        {
            // Restored and saved before quitting, whatever the outcome.
            HoopModes.Selected = (HoopMode)previousHoops;
            TimesOfDay.Selected = (TimeOfDay)previousTime;
            UnityEngine.PlayerPrefs.Save();
            UnityEngine.Debug.Log($"{nameof(HoopSyncNetworkCheck)}: " + (passed ? "PASSED " : "FAILED: ") + detail);
            UnityEngine.Application.Quit(passed ? 0 : 1);
        }
    }
}
