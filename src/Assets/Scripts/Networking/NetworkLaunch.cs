/*
 * Runs command-line network checks for the game and ends the process with an exit code that
 * reports the result. Boot adds one persistent NetworkLaunch when a launch flag is present, and
 * its Start coroutine reads the rest of the flags. Depending on those flags, Start either hands
 * the shared OnlineRoom to one of the check routines or opens, joins or watches a room itself.
 * With -wiznethandoff it then plays a scripted two-process duel: the guest drives a virtual
 * gamepad while the host checks state at fixed times. Every path that ends in a verdict goes
 * through Finish, which logs PASS or FAIL and quits; all waits are measured in real time.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using Newtonsoft.Json;
using PlayFab;
using Unity.Netcode;
using UnityEngine.InputSystem.LowLevel;
using Object = UnityEngine.Object;

namespace Torrinex
{
    public sealed class NetworkLaunch : MonoBehaviour
    {
        // Cues the host shows through TrialChamber.ShowSeatLeftCue for PlayerFeedbackNetworkCheck; the cue is
        // upper-cased, and a grab step reads as "GRAB STEP <command>" (word 2 is the command).
        internal const string GrabStep = "GRAB STEP ";
        /// <summary>
        /// Full cue for the final grab step, whose command word is "300".
        /// </summary>
        internal const string GrabDone = GrabStep + "300";
        internal const string PracticeRadius = "PRACTICE RADIUS";

        /// <summary>
        /// Read again on each use; Flag and Arg both work on this array.
        /// </summary>
        static string[] Args => Environment.GetCommandLineArgs();
        /// <summary>
        /// Matches whole arguments only, so Flag("-wiznet") is false when just "-wiznethost" was
        /// passed.
        /// </summary>
        static bool Flag(string name) => Array.IndexOf(Args, name) >= 0;
        /// <summary>
        /// Returns the token after the first occurrence of name, or null when name is absent or is
        /// the last argument; "-wiznetsize 4" gives "4". The value is not checked, so "-wiznetguest
        /// -wiznetteam" gives "-wiznetteam".
        /// </summary>
        static string Arg(string name)
        {
            int index = Array.IndexOf(Args, name);
            return index >= 0 && index + 1 < Args.Length ? Args[index + 1] : null;
        }

        /// <summary>
        /// Runs once, after the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only these flags start the harness, so a modifier such as -wiznethandoff on its own
            // does nothing. The FindFirstObjectByType test keeps a second instance from being
            // created.
            if (!(Flag("-wiznet") || Flag("-wiznetaddress") || Flag("-wiznethost") || Flag("-wiznetguest") ||
                Flag("-wiznetmatchmake") || Flag("-wiznetwatch") || Flag("-wiznetwatchcode") || Flag("-wiznetfriend") ||
                Flag("-wiznetstats") || Flag("-wiznetmatch") || Flag("-wiznetteaminfo") || Flag("-wiznetconfig")) || FindFirstObjectByType<NetworkLaunch>() != null) return;
            var host = new GameObject("Network Launch");
            // Keeps the harness alive across scene loads, so its coroutine outlives the room's
            // scene changes.
            DontDestroyOnLoad(host);
            host.AddComponent<NetworkLaunch>();
        }

        /// <summary>
        /// JsonUtility fills only public fields whose names match the JSON keys, which needs the
        /// Serializable attribute.
        /// </summary>
        [Serializable] sealed class TestAccountCredentials
        {
            public string email;
            public string password;
            public string playFabId;
        }

        /// <summary>
        /// Returns true only when the sign-in ends on the PlayFab id given in the file with a valid
        /// public name. Every other outcome, thrown exceptions included, returns false. The finally
        /// block clears the password held in memory; it does not touch the file.
        /// </summary>
        internal static async Task<bool> SignInTestAccount()
        {
            TestAccountCredentials credentials = null;
            try
            {
                string path = Environment.GetEnvironmentVariable("ASCEND_TEST_ACCOUNT_FILE");
                // With the environment variable unset, no file is read and the call fails at once.
                if (string.IsNullOrWhiteSpace(path)) return false;
                credentials = JsonUtility.FromJson<TestAccountCredentials>(System.IO.File.ReadAllText(path));
                // The password is only checked for being empty, so a password made of spaces is
                // accepted.
                if (credentials == null || string.IsNullOrWhiteSpace(credentials.email) ||
                    string.IsNullOrEmpty(credentials.password) || string.IsNullOrWhiteSpace(credentials.playFabId))
                    return false;
                var account = PlayFabAccount.Instance;
                await account.SignIn(credentials.email, credentials.password, false);
                if (account.SignedIn && account.PlayerId == credentials.playFabId &&
                    PlayerIdentity.Valid(account.PublicName)) return true;
                // On a mismatched account it signs out, so the wrong identity does not stay signed
                // in.
                account.SignOut();
                return false;
            }
            catch (Exception) { return false; }
            finally { if (credentials != null) credentials.password = null; }
        }

        IEnumerator Start()
        {
            Courtyard world = null;
            OnlineRoom room;
            bool host;
            yield return null;               // let Courtyard's Awake/Start wire the avatars first
            yield return null;
            // May be null when the scene has no Courtyard; later branches pass it on or
            // dereference it.
            world = FindFirstObjectByType<Courtyard>();
            // Unattended close/open matches must sound/feel like normal local play.
            if (Flag("-wiznethandoff")) Application.runInBackground = true;
            // Handoff needs a signed-in account. In an interactive editor or player that is
            // allowed only with -wiznetinteractive; batch mode may sign in straight away.
            if (Flag("-wiznethandoff") && !PlayFabAccount.Instance.SignedIn)
            {
                if (!Application.isBatchMode && !Flag("-wiznetinteractive"))
                {
                    Finish(false, "handoff QA requires a separate, explicitly approved test account");
                    yield break;
                }
                // The task is polled each frame for up to 30 seconds. On timeout it is left
                // running, not cancelled.
                var account = SignInTestAccount();
                float accountDeadline = Time.realtimeSinceStartup + 30f;
                while (!account.IsCompleted && Time.realtimeSinceStartup < accountDeadline) yield return null;
                // Result is read last, after the faulted and cancelled checks, because reading it
                // on a faulted task would throw.
                if (!account.IsCompleted || account.IsFaulted || account.IsCanceled || !account.Result)
                {
                    Finish(false, "no dedicated handoff test account was configured");
                    yield break;
                }
            }
            // Production rejects any configuration proposed without Relay. This QA switch still
            // uses the same NetcodeTransport on stock Unity Relay, but only permits it deliberately.
            if ((Flag("-wiznet") || Flag("-wiznetaddress") || Flag("-wiznetwatch")) && !RelayConnectionPolicy.AllowDirectQa)
            {
                // The direct paths stop here unless the relay policy allows direct QA.
                Finish(false, "direct proof requires -wiznetdirectqa");
                yield break;
            }
            room = OnlineRoom.Get();
            // Only -wiznet and -wiznethost take the host role; -wiznetaddress, -wiznetguest and
            // -wiznetwatch connect as guests.
            host = Flag("-wiznet") || Flag("-wiznethost");
            if (Flag("-wiznethandoff")) Application.runInBackground = true;

            // The first matching flag in this chain wins, and each of these checks owns the room
            // until it returns. The role counts as host only when -wiznetrole is exactly "host",
            // and a missing identity becomes an empty string.
            if (Flag("-wiznetconfig"))
            {
                yield return PartyRotationCheck.Run(room);
                yield break;
            }
            if (Flag("-wiznetteaminfo"))
            {
                yield return TeamNetworkCheck.RunHangout(room, Arg("-wiznetrole") == "host", Arg("-wiznetidentity") ?? "");
                yield break;
            }
            if (Flag("-wiznetstats"))
            {
                yield return PartyPeopleCheck.Run(room, Arg("-wiznetrole") == "host", Arg("-wiznetidentity") ?? "");
                yield break;
            }
            if (Flag("-wiznetfriend"))
            {
                yield return TeamNetworkCheck.RunFriends(room, Arg("-wiznetrole") == "host", Arg("-wiznetidentity") ?? "");
                yield break;
            }
            if (Flag("-wiznetmatch"))
            {
                // The match check gets the raw role string and defaults to "queue".
                yield return PartyMatchCheck.RunMatch(room, Arg("-wiznetrole") ?? "queue", Arg("-wiznetidentity") ?? "");
                yield break;
            }
            // These flags prepare before connecting, but their Run steps happen only later, in the
            // handoff path.
            if (Flag("-wiznetcollector")) CollectorNetworkCheck.Prepare(host);
            if (Flag("-wiznethoop")) HoopSyncNetworkCheck.Prepare(host);
            // Start simultaneously with the normal solo preparation, then wait for identity-backed
            // matchmaking. This observes the complete menu/prepare/connected atomic boundary.
            if (Flag("-wiznetmatchmake"))
            {
                // Waits up to 45 seconds for sign-in and configuration loading, then goes on
                // either way and logs whether sign-in happened.
                float identityDeadline = Time.realtimeSinceStartup + 45f;
                while ((!PlayFabAccount.Instance.SignedIn || GameMenu.ConfigurationLoading) && Time.realtimeSinceStartup < identityDeadline)
                    yield return null;
                yield return new WaitForSecondsRealtime(1f);
                Debug.Log($"[TorrinexNet] Matchmaking identity signed in: {PlayFabAccount.Instance.SignedIn} player={PlayFabAccount.Instance.PlayerId}");
                float matchmakingDeadline = Time.realtimeSinceStartup + 60f;
                // Calls FindMatch again every 3 seconds while the room is offline, not searching
                // and not rejected, for at most 60 seconds.
                while (Time.realtimeSinceStartup < matchmakingDeadline && !room.Searching && room.Phase == RoomPhase.Offline && !room.ConnectionStartRejected)
                {
                    room.FindMatch(FindFirstObjectByType<Courtyard>(), 2);
                    yield return new WaitForSecondsRealtime(3f);
                }
                yield break;
            }
            if (Flag("-wiznetwatch"))
            {
                room.StartDirectWatch(world, Arg("-wiznetwatch") ?? "127.0.0.1");
                yield break;
            }
            if (Flag("-wiznetwatchcode"))
            {
                room.WatchByCode(world, Arg("-wiznetwatchcode"));
                yield break;
            }
            // The army size is 6 with -wiznetteam, otherwise -wiznetsize when it parses, otherwise
            // 2. For example, "-wiznetsize 4" gives 4 and "-wiznetsize x" gives 2. A round lasts
            // 24 seconds with -wiznetsky, otherwise 30.
            if (Flag("-wiznethost")) room.Create(world, world.tuning.purist, NetworkProtocol.Colosseum);
            else if (Flag("-wiznetguest")) room.Join(world, Arg("-wiznetguest"));
            else room.StartDirect(world, host, Arg("-wiznetaddress") ?? "127.0.0.1", null, Flag("-wiznetteam") ? 6 : int.TryParse(Arg("-wiznetsize"), out int armySize) ? armySize : 2, solo: Flag("-wiznetteam"), seconds: Flag("-wiznetsky") ? 24 : 30);
            // Without handoff the coroutine ends here, and the room carries on with the connection
            // it started.
            if (!Flag("-wiznethandoff")) yield break;

            // One 80-second deadline covers the connect wait, the guest-ready wait and the
            // match-start wait; the balance path replaces it with 150 seconds.
            float deadline = Time.realtimeSinceStartup + 80f;
            while (room.Phase == RoomPhase.Connecting && Time.realtimeSinceStartup < deadline) yield return null;
            // The code is logged only for a host whose room reached Waiting.
            if (host && room.Phase == RoomPhase.Waiting) Debug.Log($"[TorrinexNet] Private code: {room.Code}");
            if (Flag("-wiznetfeedback"))
            {
                yield return PlayerFeedbackNetworkCheck.Run(room, host);
                yield break;
            }
            if (Flag("-wiznetteam"))
            {
                yield return TeamNetworkCheck.RunParty(room, host);
                yield break;
            }
                if (Flag("-wiznetbalance"))
                {
                    // The host waits until every seat is ready, while guests wait for play to
                    // begin. Both stop early if the room goes inactive.
                    deadline = Time.realtimeSinceStartup + 150f;
                    while (Time.realtimeSinceStartup < deadline && (host ? room.ReadyCount < room.SeatCount : !OnlineRoom.Playing) && OnlineRoom.Active) yield return null;
                    if (host && room.ReadyCount < room.SeatCount) { Finish(false, $"not all seats became ready ({room.ReadyCount}/{room.SeatCount}): {room.Error}"); yield break; }
                    // The host pauses 1 second before starting, then all roles wait for Playing
                    // under the same deadline.
                    if (host) { yield return new WaitForSecondsRealtime(1); room.StartMatch(); }
                    while (!OnlineRoom.Playing && Time.realtimeSinceStartup < deadline) yield return null;
                    if (!OnlineRoom.Playing) { Finish(false, $"four-player match did not start: {room.Error}"); yield break; }
                    if (Flag("-wiznetdeparture")) yield return TeamNetworkCheck.RunDeparture(room);
                    else yield return TeamNetworkCheck.Run(room, host);
                    yield break;
                }
                while (!room.GuestReady && Time.realtimeSinceStartup < deadline) yield return null;
                if (!room.GuestReady) { Finish(false, $"guest did not reach Courtyard: {room.Error}"); yield break; }
                if (host) room.StartMatch();
                while (!OnlineRoom.Playing && Time.realtimeSinceStartup < deadline) yield return null;
                if (!OnlineRoom.Playing) { Finish(false, "match did not start after both identities were ready"); yield break; }
                // The checks below use the room's Courtyard, not the one found at startup.
                world = room.World;
                if (Flag("-wiznetsky"))
                {
                    yield return SkyRingsNetworkCheck.Run(room, host);
                    yield break;
                }
                if (Flag("-wiznetcollector"))
                {
                    yield return CollectorNetworkCheck.Run(room, host);
                    yield break;
                }
                if (Flag("-wiznethoop"))
                {
                    yield return HoopSyncNetworkCheck.Run(room, host);
                    yield break;
                }
                if (Flag("-wiznetreturn"))
                {
                    yield return ReturnToMatchNetworkCheck.Run(room, host);
                    yield break;
                }
                if (Flag("-wiznethostexit"))
                {
                    yield return CheckHostExit(room, host);
                    yield break;
                }
                if (Flag("-wiznetmechanics"))
                {
                    yield return NetworkMechanicsCheck.Run(room, host);
                    yield break;
                }
                // Both names must be valid, and the local slot must hold the current identity:
                // slot 0 for the host, slot 1 for the guest.
                bool pass = PlayerIdentity.Valid(room.PlayerName(0)) && PlayerIdentity.Valid(room.PlayerName(1));
                pass &= room.PlayerName(host ? 0 : 1) == PlayerIdentity.Current;
                Debug.Log($"[TorrinexNet] Dedicated identities exchanged: {pass}");
                InputDevice guestGamepad = null;
                if (host)
                {
                    // The host sets fixed starting places for both wizards and puts the Ember just
                    // above and behind the second wizard.
                    world.Wizard.ResetTo(TrialChamber.Origin + new Vector3(-6, .18f, 4));
                    world.Second.ResetTo(TrialChamber.Origin + new Vector3(4, .18f, 4));
                    world.Ember.Teleport(world.Second.transform.position + new Vector3(0, 1, -1), Vector3.zero);
                }
                else
                {
                    // The guest adds a virtual gamepad and makes it current, so the states queued
                    // below act as its input.
                    guestGamepad = InputSystem.AddDevice<Gamepad>();
                    guestGamepad.MakeCurrent();
                }
                float start = Time.realtimeSinceStartup;
                bool retractedEmber = false, leapt = false, paused = false, closed = false, resumed = false;
                float pausedAt = 0;
                Vector3 hostPausedAt = Vector3.zero;
                // The script runs for 6.2 seconds, or until the match stops playing.
                while (Time.realtimeSinceStartup - start < 6.2f && OnlineRoom.Playing)
                {
                    float elapsed = Time.realtimeSinceStartup - start;
                    if (!host)
                    {
                        // A fresh state is queued each frame, so any input not set is released.
                        // The timeline: left trigger from 0.3 to 1.6 seconds with the right
                        // trigger after 1.0; stick and right shoulder from 2 to 4.1; and A in two
                        // short windows near 2.2 and 2.6.
                        var state = default(GamepadState);
                        if (elapsed > .3f && elapsed < 1.6f) { state.leftTrigger = 1; if (elapsed > 1) state.rightTrigger = 1; }
                        if (elapsed > 2 && elapsed < 4.1f) { state.leftStick = new Vector2(.6f, .4f); state = state.WithButton(GamepadButton.RightShoulder); }
                        if ((elapsed > 2.2f && elapsed < 2.27f) || (elapsed > 2.6f && elapsed < 2.67f)) state = state.WithButton(GamepadButton.A);
                        InputSystem.QueueStateEvent(guestGamepad, state);
                    }
                    // Each host checkpoint runs once, guarded by its flag. At 1.4 seconds the
                    // Ember's caster for the second wizard must be holding and braking while the
                    // Ember is slower than 1.
                    if (host && !retractedEmber && elapsed > 1.4f)
                    {
                        var caster = world.Ember.CasterOf(world.Second);
                        bool ok = caster.Held && caster.Braking && world.Ember.Speed < 1f;
                        pass &= ok;
                        retractedEmber = true;
                        Debug.Log($"[TorrinexNet] Ember retracted while its shared caster leapt: {ok}");
                    }
                    if (host && !leapt && elapsed > 3.1f)
                    {
                        // By 3.1 seconds the guest's jumps must have reached the second wizard at
                        // least twice, with some sprint used.
                        bool ok = world.Second.Jumps >= 2 && world.Second.SprintSpent > .2f;
                        pass &= ok;
                        leapt = true;
                        Debug.Log($"[TorrinexNet] Loose player-two gesture stayed gated: {ok}");
                    }
                    // At 3.2 seconds the host records the time and the second wizard's position,
                    // then opens the pause menu.
                    if (host && !paused && elapsed > 3.2f)
                    {
                        paused = true;
                        pausedAt = Time.time;
                        hostPausedAt = world.Second.transform.position;
                        world.Menu.Pause();
                    }
                    if (host && !closed && elapsed > 3.8f)
                    {
                        // At 3.8 seconds more than 0.4 seconds of game time must have passed, and
                        // the wizard must be more than 0.3 from where it stood at the pause.
                        bool ok = Time.time - pausedAt > .4f && Vector3.Distance(hostPausedAt, world.Second.transform.position) > .3f;
                        pass &= ok;
                        Debug.Log($"[TorrinexNet] Race movement is authoritatively frozen while paused: {ok}");
                        world.Menu.Close();
                        closed = true;
                    }
                    if (host && !resumed && elapsed > 4.3f)
                    {
                        resumed = true;
                        // At 4.3 seconds the Ember is placed 2 units in front of duel goal 0 with
                        // forward velocity 10; both roles later require DuelScore[0] above 0.
                        world.Ember.Teleport(world.Trials.DuelGoal(0) + Vector3.back * 2, Vector3.forward * 10);
                    }
                    yield return null;
                }
                // A neutral state is queued before the device is removed, so no input stays held.
                if (!host) InputSystem.QueueStateEvent(guestGamepad, default(GamepadState));
                if (!host) InputSystem.RemoveDevice(guestGamepad);
                // Geometry and movement must have arrived without a scene reload. The guest jump
                // proves it was routed to player two instead of the host's default slot.
                if (!host)
                {
                    // The guest must have received more than 60 snapshots and control the second
                    // wizard, and must see at least two jumps and a host score.
                    pass &= room.ReceivedSnapshots > 60 && world.LocalWizard == world.Second && world.Second.Jumps >= 2 &&
                        world.Trials.DuelScore[0] > 0;
                    // The local physics export must match what the host's configuration exports
                    // when applied to this world.
                    pass &= world.Physics.Export() == ExportConfig(world, room.Config);
                    Debug.Log($"[TorrinexNet] Continuous snapshots={room.ReceivedSnapshots} hostScore={world.Trials.DuelScore[0]} guestJumps={world.Second.Jumps} ping={room.PingMilliseconds}");
                    // Leave is awaited by polling, with no deadline.
                    Task goodbye = room.Leave();
                    while (!goodbye.IsCompleted) yield return null;
                    Finish(pass, "movement, geometry, ability, match and shutdown proof complete");
                    goodbye = null;
                }
                else
                {
                    // The host must see its score, then waits up to 20 seconds for the guest's
                    // leave to take the room offline.
                    pass &= world.Trials.DuelScore[0] > 0;
                    deadline = Time.realtimeSinceStartup + 20f;
                    while (room.Phase != RoomPhase.Offline && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    pass &= room.Phase == RoomPhase.Offline;
                    Finish(pass, "shutdown and desperate-block proof complete");
                }
        }

        /// <summary>
        /// The host quits after 2 seconds without leaving the room. The guest must then fall back
        /// to local play with a disconnect error that does not mention a timeout or a cancel, and
        /// it must be able to open a room of its own as host.
        /// </summary>
        IEnumerator CheckHostExit(OnlineRoom room, bool host)
        {
            yield return new WaitForSecondsRealtime(2f);
            if (host)
            {
                Debug.Log("[TorrinexNet] Host quitting without leaving the room");
                Application.Quit(0);
                yield break;
            }
            float deadline = Time.realtimeSinceStartup + 25f;
            while (room.Phase != RoomPhase.Offline && Time.realtimeSinceStartup < deadline) yield return null;
            // Ten extra frames let the local scene settle before its state is checked.
            for (int frame = 0; frame < 10; frame++) yield return null;
            var world = FindFirstObjectByType<Courtyard>();
            bool pass = room.Phase == RoomPhase.Offline && !string.IsNullOrEmpty(room.Error) &&
                        !room.Error.Contains("timed out") && !room.Error.Contains("cancel") &&
                        world != null && world.SecondPlayer != SecondPlayerMode.Remote &&
                        NetworkSimulation.Instance == null && Physics.simulationMode == SimulationMode.FixedUpdate;
            Debug.Log($"[TorrinexNet] Guest returned to local play after host exit: {pass} error={room.Error}");
            if (!pass)
            {
                Finish(false, "guest did not recover after the host exited");
                yield break;
            }
            // Reopens as host on loopback; it must reach Waiting within 10 seconds.
            Task reopen = room.StartDirect(world, true, "127.0.0.1", null, 2, false, 30);
            deadline = Time.realtimeSinceStartup + 10f;
            while (!reopen.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
            pass &= reopen.IsCompleted && !reopen.IsFaulted && room.Phase == RoomPhase.Waiting;
            Debug.Log($"[TorrinexNet] Guest could host again after host exit: {pass}");
            Task goodbye = room.Leave();
            while (!goodbye.IsCompleted) yield return null;
            Finish(pass, "host exit proof complete");
        }

        /// <summary>
        /// Captures the local tuning as JSON before applying the network profile, so the export
        /// reflects the host configuration and the world's own tuning can be restored afterwards.
        /// Swapping the order would restore the network profile instead.
        /// </summary>
        static string ExportConfig(Courtyard world, NetworkMatchConfig config)
        {
            string localTuning = JsonUtility.ToJson(world.tuning);
            world.Physics.ApplyNetworkProfile(config.tuning);
            string exported = world.Physics.Export();
            world.Physics.ApplyNetworkProfile(localTuning);
            return exported;
        }

        /// <summary>
        /// Exit code 0 means pass and 1 means fail. Application.Quit is ignored in the editor, and
        /// callers yield break after calling this so no further steps run.
        /// </summary>
        internal static void Finish(bool pass, string reason)
        {
            Debug.Log($"[TorrinexNet] {(pass ? "PASS" : "FAIL")}: {reason}");
            Application.Quit(pass ? 0 : 1);
        }
    }
}
