/*
 * Runs a timed coroutine on both ends of an online room, scripting input on the client and
 * checking ember and wizard state on both, then logs a verdict and quits. One loop samples the
 * same wizard and ember every frame against fixed real-time windows, while the client feeds a
 * virtual gamepad and the host repositions objects at set moments. Flags and jump baselines set
 * inside the loop feed the final pass test, after which the host waits for the room to go offline
 * and the client leaves it.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torrinex
{
    /// <summary>
    /// Drives the two-instance network validation run end to end and writes a
    /// pass/fail line, then quits with a matching exit code:
    ///   the HOST places both wizards and the ember, then restages them for
    ///   a jump off the ember; the CLIENT drives a virtual gamepad through a
    ///   held circling cast, a brake, a release and a buffered jump, then
    ///   leaves the room.
    ///   held:   left trigger + circling left stick
    ///   brake:  right trigger
    ///   jump:   south button, pressed once on the ember and once after leaving it
    /// </summary>
    internal static class NetworkMechanicsCheck
    {
        /// <summary>
        /// Coroutine; host selects the role, and both roles judge the same wizard, world.Second,
        /// against the same ember.
        /// </summary>
        public static IEnumerator Run(OnlineRoom room, bool host)
        {
            Courtyard world = room.World;
            WizardMotor wizard = world.Second;
            Ember ember = world.Ember;

            // Only the client gets a virtual gamepad; on the host it stays null, and every later
            // gamepad step is skipped.
            Gamepad gamepad = host ? null : InputSystem.AddDevice<Gamepad>();
            gamepad?.MakeCurrent();

            if (host)
            {
                world.Wizard.ResetTo(
                    TrialChamber.Origin + new Vector3(-8f, 0.18f, 4f));
                wizard.ResetTo(
                    TrialChamber.Origin + new Vector3(4f, 0.18f, 4f));
                ember.Teleport(
                    wizard.transform.position + new Vector3(0f, 1f, -1f), Vector3.zero);
            }

            float start = Time.realtimeSinceStartup;
            float lastStandingLog = -1f;
            float lastSpeedLog = -1f;
            float peakSpeed = 0f;
            float nextSpeedMark = 5f;
            bool steadyChecked = false;
            bool seenShed = false;
            bool seenInWizards = false;
            bool seenOutWizards = false;
            bool standingLogged = false;
            int emberStart = 0;
            int airStart = 0;
            Task leave = null;

            // Real time is used, so time scale does not stretch the script; the loop ends at 11
            // seconds or as soon as the room stops playing.
            while (Time.realtimeSinceStartup - start < 11f && OnlineRoom.Playing)
            {
                float elapsed = Time.realtimeSinceStartup - start;
                // Peak speed is sampled only while the circling cast runs, and the pass test needs
                // it above 3.
                if (elapsed < 3f)
                {
                    peakSpeed = Mathf.Max(peakSpeed, ember.Speed);
                }
                SyriNorer c = ember.CasterOf(wizard);
                // This window opens well after the trigger goes down at 0.4 s and closes before
                // release at 3 s, which leaves room for network delay.
                if (elapsed > 1f && elapsed < 2.9)
                {
                    seenShed |= c.Held;
                }
                // Braking is held from 3 to 3.8 s, so this window requires that the brake has
                // actually stopped the ember (speed under 0.01).
                if (elapsed > 3.4 && elapsed < 3.8)
                {
                    seenInWizards |= c.Braking && ember.Speed < 0.01f;
                }
                // This window falls between the brake release at 3.8 s and its re-press at 4.8 s.
                if (elapsed > 4f && elapsed < 4.8)
                {
                    seenOutWizards |= !c.Held;
                }
                // Logs at most once per frame, every 0.1 s from 5 to 7 s; on slow frames the mark
                // lags behind and logging continues each frame.
                if (elapsed >= nextSpeedMark && elapsed < 7f)
                {
                    nextSpeedMark += 0.1f;
                    Debug.Log(string.Format(
                        "WIZNETCHECK speeds host={0} elapsed={1:F1} figure={2} body={3}" +
                        " horiz={4:F2} ground={5} held={6} freezing={7} heat={8:F1} jumps={9}",
                        host, elapsed, wizard.transform.position,
                        ember.Body.position, wizard.Velocity,
                        wizard.OnEmber, c.Held, ember.Freezing, wizard.ContactHeat,
                        wizard.Jumps));
                }

                // At 5 s the host records jump baselines and drops the wizard from 3.5 onto the
                // ember at 0.8, so later jumps count only from this point.
                if (host && !steadyChecked && elapsed >= 5f)
                {
                    steadyChecked = true;
                    emberStart = wizard.EmberJumps;
                    airStart = wizard.AirJumps;
                    wizard.ResetTo(TrialChamber.Origin + new Vector3(4f, 3.5f, 4f));
                    ember.Teleport(
                        TrialChamber.Origin + new Vector3(4f, 0.8f, 4f), Vector3.zero);
                    ember.RestoreConcentration();
                }

                if (!host)
                {
                    // The state is rebuilt from default every frame, so any control not set below
                    // is released.
                    GamepadState state = default(GamepadState);
                    if (elapsed > 0.4f && elapsed < 3f)
                    {
                        state.leftTrigger = 1f;
                        // The angle grows 2 radians per second, so at 0.4 s the stick points (1,0)
                        // and near 1.97 s it points (-1,0).
                        float angle = (elapsed - 0.4f) * 2f;
                        state.leftStick = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    }
                    if ((elapsed >= 3f && elapsed < 3.8f) || elapsed >= 4.8f)
                    {
                        state.rightTrigger = 1f;
                    }
                    // Fires once, on the first frame after 5.3 s with the wizard on the ember; the
                    // client overwrites its baselines here.
                    if (elapsed > 5.3f && wizard.OnEmber && lastStandingLog < 0f)
                    {
                        standingLogged = true;
                        lastStandingLog = Time.realtimeSinceStartup;
                        emberStart = wizard.EmberJumps;
                        airStart = wizard.AirJumps;
                    }
                    // Marks the first frame at least 0.25 s after landing on which the wizard is
                    // off the ember, which is the moment for the air jump.
                    if (lastStandingLog > 0f && lastSpeedLog < 0f
                        && Time.realtimeSinceStartup - lastStandingLog > 0.25f
                        && !wizard.OnEmber)
                    {
                        lastSpeedLog = Time.realtimeSinceStartup;
                    }
                    // Presses south for 0.08 s after each mark. Example: standing at 5.5 s gives a
                    // press until 5.58 s, and leaving at 5.9 s gives a press until 5.98 s.
                    if ((lastStandingLog > 0f && Time.realtimeSinceStartup - lastStandingLog < 0.08f)
                        || (lastSpeedLog > 0f && Time.realtimeSinceStartup - lastSpeedLog < 0.08f))
                    {
                        state = state.WithButton(GamepadButton.South, true);
                    }
                    InputSystem.QueueStateEvent(gamepad, state);
                }

                yield return null;
            }

            bool pass = seenShed && seenInWizards && seenOutWizards
                        && peakSpeed > 3f
                        && wizard.EmberJumps > emberStart && wizard.AirJumps > airStart;
            if (!host)
            {
                // Only the client sets standingLogged, so only the client requires it.
                pass &= standingLogged;
            }
            Debug.Log(string.Format(
                "WIZNETCHECK host={0} shed={1} in={2} out={3} peak={4:F2} jumps=+{5} +{6}",
                host, seenShed, seenInWizards, seenOutWizards,
                peakSpeed, wizard.EmberJumps - emberStart,
                wizard.AirJumps - airStart));

            if (gamepad != null)
            {
                // An all-released state is queued before the device is removed.
                InputSystem.QueueStateEvent(gamepad, new GamepadState());
                InputSystem.RemoveDevice(gamepad);
            }

            if (host)
            {
                // The host waits for the room to go offline once the client leaves.
                float deadline = Time.realtimeSinceStartup + 20f;
                // Waits up to 20 s, and a room that is still not offline fails the run.
                while (room.Phase != RoomPhase.Offline && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                pass &= room.Phase == RoomPhase.Offline;
            }
            else
            {
                // The task is polled once per frame so the coroutine stays non-blocking.
                leave = room.Leave("mechanics check complete");
                while (leave.IsCompleted == false)
                {
                    yield return null;
                }
                leave = null;
            }

            Debug.Log("WIZNETCHECK " + (pass ? "PASS" : "FAIL") + " close");
            // The exit code is 0 on pass and 1 on fail.
            Application.Quit(pass ? 0 : 1);
        }
    }
}
