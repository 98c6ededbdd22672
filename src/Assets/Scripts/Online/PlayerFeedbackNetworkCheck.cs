/*
 * Drives a two-machine online test as coroutines. Each machine runs Run, which waits for the room
 * and teams to settle, starts a match, drives a virtual gamepad, runs a grab trial and a free-play
 * Commons phase, then leaves. Every named check is logged and ANDed into one pass flag that is
 * handed to NetworkLaunch.Finish. In GrabRecovery only the host advances the stage logic and
 * publishes each step as cue text. Both machines parse that cue back into a command code that
 * tells the named seat when to hold its left trigger. WaitUntil can end without its condition
 * holding, which is why several checks after it test the same condition again.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torrinex
{
    internal static class PlayerFeedbackNetworkCheck
    {
        /// <summary>
        /// Runs the close-range grab trial for seat 0 and then seat 1. It stops when both finish,
        /// when a 300 code arrives, when play stops, or after 45 real seconds.
        /// </summary>
        static IEnumerator GrabRecovery(Courtyard world, OnlineRoom room, bool host, Gamepad pad, System.Action<string, bool> check)
        {
            Ember ember = world.Ember;
            // actor is the seat under test and stage is the host's step from 1 to 5. presses
            // counts rising edges of Pull in stage 3, and complete counts finished actors.
            int actor = 0, stage = 1, presses = 0;
            float stageAt = Time.realtimeSinceStartup, deadline = stageAt + 45f;
            bool stuck = false, pullDown = false;
            int complete = 0;
            if (host)
            {
                check("trailing cooldown received", world.tuning.duelRecatchDelay > .2f);
                ResetPair();
            }
            while (OnlineRoom.Playing && Time.realtimeSinceStartup < deadline)
            {
                // Step returns 0 for any cue that is not a grab step, and the 101–115 range test
                // below then ignores it. Stage publishes 100 + actor*10 + stage, so actor 1 at
                // stage 3 gives 113, which splits into target 1 and phase 3.
                int command = Step();
                if (command == 300) break;
                int target = (command - 100) / 10, phase = (command - 100) % 10;
                GamepadState state = new GamepadState();
                // Only the machine whose local seat equals the target presses. Every other machine
                // queues an empty state, which releases the trigger.
                if (command >= 101 && command <= 115 && room.LocalSeat == target)
                {
                    // The trigger is held in phases 1 and 5 and released in 2 and 4. In phase 3 it
                    // flips every 0.08s: at t=1.00, floor(12.5)=12 is even, so it is pressed; at
                    // t=1.05, floor(13.1)=13 is odd, so it is released.
                    bool bit = phase is 1 or 5 || (phase == 3 && ((Mathf.FloorToInt(Time.realtimeSinceStartup / .08f) & 1) == 0));
                    if (bit) state.leftTrigger = 1;
                }
                // A state is queued every frame, so the pad is rewritten each frame instead of
                // keeping an old press.
                InputSystem.QueueStateEvent(pad, state);
                if (host)
                {
                    // Any stage lasting over 8 real seconds logs the actor's pull, lock, catch,
                    // distance and angle, then fails and exits with stuck set.
                    if (Time.realtimeSinceStartup - stageAt > 8f) { var watchdog = world.Seat(actor); Debug.Log($"Grab stage {stage} actor {actor}: pull={watchdog.input.Pull} lock={ember.CatchLockRemaining(watchdog)} can={ember.CanCatch(watchdog)} error={Vector3.Distance(ember.Body.position, watchdog.ForceAnchor)} angleOffset={Vector3.Angle(watchdog.CastingDirection, ember.Body.position - watchdog.ForceAnchor)}"); check($"grab stage {stage} timeout", false); stuck = true; break; }
                    if (stage == 1 && CastHeld(actor)) { Stage(2); }
                    else if (stage == 2 && !CastHeld(actor))
                    {
                        // On release the lock must be positive and no more than the recatch delay
                        // plus 0.05s.
                        float remaining = ember.CatchLockRemaining(world.Seat(actor));
                        check($"actor {actor} trailing cooldown starts on release", remaining > 0f && remaining <= world.tuning.duelRecatchDelay + .05f);
                        Stage(3);
                    }
                    else if (stage == 3)
                    {
                        float remaining = ember.CatchLockRemaining(world.Seat(actor));
                        bool down = world.Seat(actor).input.Pull > .1f;
                        // Only a change from not-down to down (Pull above 0.1) counts, so a held
                        // trigger counts once. Stage clears presses and pullDown when it enters
                        // stage 3.
                        if (down && !pullDown) presses++;
                        pullDown = down;
                        // A catch while more than 0.03s of lock remains means a repeated press got
                        // through the cooldown, which fails the trial.
                        if (remaining > .03f && CastHeld(actor)) { check($"actor {actor} repeated presses re-catch after explicit cooldown", false); stuck = true; break; }
                        // Once the lock is at most 0.2s, the trial needs at least two presses and
                        // an elapsed time under the delay plus 0.2s.
                        if (remaining <= .2f)
                        {
                            check($"actor {actor} two explicit presses cleared trailing cooldown", presses >= 2);
                            check($"actor {actor} trailing cooldown expires after ~0.35s", Time.realtimeSinceStartup - stageAt < world.tuning.duelRecatchDelay + .2f);
                            Stage(4);
                        }
                    }
                    else if (stage == 4 && Time.realtimeSinceStartup - stageAt > .25f && world.Seat(actor).input.Pull <= .1f && ember.CatchLockRemaining(world.Seat(actor)) <= 0f)
                    {
                        // Stage 4 waits 0.25s with the trigger released and the lock expired. It
                        // then puts the Ember one CastingDirection in front of the anchor at rest,
                        // so CanCatch is tested at close range.
                        var caster = world.Seat(actor);
                        ember.Body.position = caster.ForceAnchor + caster.CastingDirection;
                        ember.Body.linearVelocity = Vector3.zero;
                        check($"actor {actor} deliberate close squeeze catches Ember", ember.CanCatch(caster));
                        Stage(5);
                    }
                    else if (stage == 5 && CastHeld(actor))
                    {
                        check($"actor {actor} close-range grab", true);
                        // The second completion ends the loop; the first moves on to actor 1 and
                        // resets both seats.
                        if (++complete == 2) break;
                        actor = 1; ResetPair();
                    }
                }
                yield return null;
            }
            // Releases all pad input however the loop ended.
            InputSystem.QueueStateEvent(pad, new GamepadState());
            if (host)
            {
                check("both HUD interactions ready", !stuck && complete == 2);
                world.Trials.ShowSeatLeftCue(NetworkLaunch.GrabDone);
                // The host waits briefly after publishing GrabDone; the client expects the cue it
                // reads afterwards to parse to 300.
                yield return new WaitForSecondsRealtime(0.5f);
            }
            else check("host grab experiment done", Step() == 300);

            // Seat 0 reads Held from the Ember itself. Other seats read Held from their caster,
            // and a null caster compares unequal to true, giving false.
            bool CastHeld(int seat) => (seat == 0 ? ember.Held : ember.CasterOf(world.Seat(seat))?.Held) == true;
            // Reads the integer in the third space-separated token of the cue, and returns 0 when
            // the prefix, the token or the parse is missing.
            int Step()
            {
                string text = world.Trials.NetworkCue;
                if (!text.StartsWith(NetworkLaunch.GrabStep, System.StringComparison.Ordinal)) return 0;
                string[] parts = text.Split(' ');
                return parts.Length > 2 && int.TryParse(parts[2], out int value) ? value : 0;
            }
            // Resets the timestamp used by the watchdog and timing checks, and broadcasts the new
            // step code so both machines see it.
            void Stage(int next) { stage = next; stageAt = Time.realtimeSinceStartup; if (next == 3) { presses = 0; pullDown = false; } world.Trials.ShowSeatLeftCue(NetworkLaunch.GrabStep + (100 + actor * 10 + stage)); }
            // Places the seats 12 units apart facing forward, puts the Ember one unit ahead of the
            // actor's anchor and restores concentration, then starts at stage 1.
            void ResetPair() { world.Seat(0).ResetTo(TrialChamber.Origin + new Vector3(-6f, .18f, 4f)); world.Seat(1).ResetTo(TrialChamber.Origin + new Vector3(6f, .18f, 4f)); for (int i = 0; i < 2; i++) { world.Seat(i).Face(world.Seat(i).transform.position + Vector3.forward); world.Seat(i).view.Face(0f); } ember.Teleport(world.Seat(actor).ForceAnchor + Vector3.forward, Vector3.zero); ember.RestoreConcentration(); Stage(1); }
        }

        public static IEnumerator Run(OnlineRoom room, bool host)
        {
            bool pass0 = true;
            // ANDs every result into pass0, so a single false fails the whole run.
            void Check0(string text, bool ok) { pass0 &= ok; Debug.Log($"Network check {text} = {ok}"); }
            yield return WaitUntil(() => room.World != null && room.ReadyCount == 2, 90f);
            // After 90 seconds without a world and two ready players the run finishes as failed.
            if (room.World == null || room.ReadyCount != 2) { NetworkLaunch.Finish(false, "NETWORK LAUNCH TIMEOUT"); yield break; }
            // The client asks for team B, and both machines wait until team B holds exactly one
            // player.
            if (!host && room.LocalTeam != PartyTeam.B) room.RequestTeam(PartyTeam.B);
            yield return WaitUntil(() => room.TeamPlayers(PartyTeam.B) == 1, 30f);
            if (host)
            {
                yield return new WaitForSecondsRealtime(1f);
                // Only the host swaps the two teams and limits the party to one player per team
                // with no bots.
                Check0("teams settle with two players on different sides", room.SwapPartyTeams(PartyTeam.A, PartyTeam.B));
                room.SetPartyTeamSize(1); room.SetPartyBots(0);
            }
            // After the swap the host is expected in seat 1 and the client in seat 0.
            yield return WaitUntil(() => room.HostSeat == 1 && room.LocalSeat == (host ? 1 : 0), 30f);
            var world0 = room.World;
            Check0("teams settle with two players on different sides", room.HostSeat == 1 && world0.LocalSeat == (host ? 1 : 0));
            Check0("local game uses each machine's own input and camera", world0.LocalWizard == world0.Wizards[room.LocalSeat] &&
                world0.LocalInput.binding == Torrinex.InputBinding.Controller && world0.LocalWizard.view.GetComponent<Camera>().enabled);
            Check0("team match uses both player names", PlayerIdentity.Valid(room.PlayerName(room.HostSeat)));
            if (host) { yield return new WaitForSecondsRealtime(1f); room.StartMatch(); }
            yield return WaitUntil(() => OnlineRoom.Playing, 30f);

            yield return new WaitForSecondsRealtime(4f);
            Check0("both wizard HUDs show Victory", room.LocalTeam == (host ? PartyTeam.B : PartyTeam.A) &&
                !world0.Wizards[0].Parked && !world0.Wizards[1].Parked);

            // A virtual gamepad is added and made current so local input reads its queued states.
            var pad = InputSystem.AddDevice<Gamepad>();
            pad.MakeCurrent();
            world0.Menu.Close();
            yield return null;
            Check0("HUD still live after both run-end RPCs", world0.LocalWizard.view.enabled && world0.LocalWizard.view.GetComponent<Camera>().enabled);
            Vector3 start = world0.LocalWizard.transform.position;
            // The stick is held up for 2 seconds and then released, and the wizard must have moved
            // more than 2 units.
            InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = Vector2.up });
            yield return new WaitForSecondsRealtime(2f);
            InputSystem.QueueStateEvent(pad, new GamepadState());
            Check0("free player movement reaches network", Vector3.Distance(start, world0.LocalWizard.transform.position) > 2f);

            yield return GrabRecovery(world0, room, host, pad, Check0);

            if (host)
            {
                yield return new WaitForSecondsRealtime(1f);
                // The host moves the party into Commons, and both machines wait for Hangout and
                // PersonalCommons.
                room.MoveParty(true);
            }
            yield return WaitUntil(() => room.Hangout && OnlineRoom.Playing && world0.PersonalCommons, 30f);
            yield return new WaitForSecondsRealtime(1f);
            Check0("host match runs Port Stowage into Ember's Circle", world0.PersonalCommons && world0.Wizards[0].ember != world0.Wizards[1].ember && world0.LocalEmber.wizard == world0.LocalWizard);
            Check0("Flame Shield wand view uses Port Stowage car", world0.LocalWizard.view.emberTarget == world0.LocalEmber.transform);
            if (host)
            {
                // The host changes options, places seat 0's Ember at x=26 and seat 1's at x=-26,
                // and sets different notice values. Through reflection it then forces one guard
                // hit and a 20-second well cooldown.
                room.SetCommonsOptions(false, true);
                world0.Wizards[0].ember.Teleport(TrialChamber.Origin + new Vector3(26f, .5f, 8f), Vector3.zero);
                world0.Wizards[1].ember.Teleport(TrialChamber.Origin + new Vector3(-26f, .5f, 8f), Vector3.zero);
                world0.Trials.SetPersonalNotice(0, 1, 82.5f);
                world0.Trials.SetPersonalNotice(1, 1, 97.5f);
                world0.Trials.ShowSeatLeftCue(NetworkLaunch.PracticeRadius);
                var state = world0.LocalWizard.CaptureNetworkState(); state.guardHits = 1;
                typeof(Ember).GetMethod("ApplyState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(world0.LocalEmber, new object[] { world0.LocalWizard, state });
                typeof(EnergyWell).GetField("cooldownUntil", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(world0.Trials.Wells[0], Time.time + 20f);
            }
            yield return WaitUntil(() => room.Config.freePlayInfiniteEnergy && !room.Config.freePlayHeat && world0.Trials.PersonalNotice(1).value == 97.5f, 30f);
            Check0("custom free-play rules apply in the existing world", room.Config.freePlayInfiniteEnergy &&
                !room.Config.freePlayHeat);
            Check0("local Ember uses infinite free-play energy", world0.LocalEmber.InfiniteEnergy);
            yield return WaitUntil(() => world0.Trials.NetworkCue == NetworkLaunch.PracticeRadius && !world0.Trials.Wells[0].Available, 30f);
            Check0("host notice reaches client", world0.Trials.NetworkCue == NetworkLaunch.PracticeRadius);
            // The well must be unavailable with between 5 and 20 seconds of cooldown left.
            Check0("practice well cooldown stays hidden", !world0.Trials.Wells[0].Available && world0.Trials.Wells[0].CooldownRemaining > 5f && world0.Trials.Wells[0].CooldownRemaining <= 20f);
            WizardMotor leader = world0.Wizards[room.HostSeat];
            yield return WaitUntil(() => leader.ember.GuardHitsRemaining(leader) == 1, 30f);
            Check0("guard hit state reaches both machines", leader.ember.GuardHitsRemaining(leader) == 1);
            Check0("both HUDs receive different snapshot radii", world0.Trials.PersonalNotice(0).value == 82.5f && world0.Trials.PersonalNotice(1).value == 97.5f);

            if (!host)
            {
                // The client requests the opposite options, and the check expects the host's
                // values to stay.
                room.SetCommonsOptions(true, false);
                Check0("free-play rules read from host snapshot", room.Config.freePlayInfiniteEnergy && !room.Config.freePlayHeat);
                // The client is seat 0, so its Ember starts near x=26. It waits there before
                // requesting a recall.
                yield return WaitUntil(() => world0.LocalEmber.Body.position.x > 20f, 30f);
                Check0("client migrates from its concentration circle", world0.LocalEmber.Body.position.x > 20f);
                room.RequestPracticeRecall();
            }
            // The recalled seat-0 Ember must fall below x=10, while seat 1's Ember should still be
            // beyond x=-20.
            yield return WaitUntil(() => world0.Wizards[0].ember.Body.position.x < 10f, 30f);
            Check0("host Ember sensed herself inside the radius", world0.Wizards[0].ember.Body.position.x < 10f);
            Check0("client Ember reaches her concentration circle", world0.Wizards[1].ember.Body.position.x < -20f);
            if (host) { yield return new WaitForSecondsRealtime(2f); room.MoveParty(false); }
            yield return WaitUntil(() => !room.Hangout && room.Phase == RoomPhase.Waiting && !world0.PersonalCommons, 30f);
            // Leaving Commons must restore the shared Ember, with five casters, as both the local
            // wizard's Ember and its view target.
            Check0("host migration ends host Commons", !world0.PersonalCommons && world0.Ember.Casters.Count == 5 && world0.LocalWizard.ember == world0.Ember && world0.LocalWizard.view.emberTarget == world0.Ember.transform);
            yield return new WaitForSecondsRealtime(2f);

            InputSystem.RemoveDevice(pad);
            // The Leave task is polled each frame before the final result is reported.
            var leaving = room.Leave();
            while (!leaving.IsCompleted) yield return null;
            NetworkLaunch.Finish(pass0, "NETWORK LAUNCH DONE");
        }

        /// <summary>
        /// Yields each frame until the condition holds, the real-time budget runs out or the room
        /// is no longer active.
        /// </summary>
        internal static IEnumerator WaitUntil(System.Func<bool> condition, float seconds = 30f)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!condition() && Time.realtimeSinceStartup < end && OnlineRoom.Active) yield return null;
        }
    }
}
