/*
 * Runs a scripted end-to-end check of team matchmaking, with each process's role, team size and
 * options read from command-line flags. RunMatch runs the steps in order: it validates the group,
 * waits for sign-in, befriends and parties two searchers through Befriend, and queues a search. It
 * then optionally spectates by code, checks the match room and teams, and drives a virtual gamepad
 * to confirm every seat moves. Finally it scores a goal, ends the match, waits for ranked results
 * and cleans up. Each step polls with a realtime timeout, and every Check folds its outcome into
 * one pass flag that is reported through NetworkLaunch.Finish.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torrinex
{
    /// <summary>
    /// All members are coroutines that nest by yielding one another, so each sub-step finishes
    /// before the caller resumes.
    /// </summary>
    internal static class PartyMatchCheck
    {
        /// <summary>
        /// Every log line goes through here with a fixed prefix, except the direct Debug.Log calls
        /// in RunMatch.
        /// </summary>
        private static void A(string b) => Debug.Log(caa.eei.aLG() + b);
        /// <summary>
        /// Unscaled real time, so timeouts keep running even when Time.timeScale changes.
        /// </summary>
        private static float A() => Time.realtimeSinceStartup;

        /// <summary>
        /// Polls once per frame and stops on success or timeout without saying which, so callers
        /// re-evaluate the condition afterwards. For example, seconds 120 at time 10 gives a
        /// deadline of 130.
        /// </summary>
        internal static IEnumerator Wait(System.Func<bool> until, float seconds)
        {
            float deadline = Time.realtimeSinceStartup + seconds;

            while (!until() && Time.realtimeSinceStartup < deadline) yield return null;
        }

        /// <summary>
        /// A faulted or canceled task also counts as completed, and no exception is observed here.
        /// </summary>
        internal static IEnumerator Await(Task task)
        {
            while (!task.IsCompleted) yield return null;
        }

        /// <summary>
        /// Both sides first clear their whole friend list. The leader then adds friendName, and the
        /// other side accepts the first incoming request. Each outcome goes to check. done runs
        /// only when the flow reaches its end, and on the non-leader path it can receive null.
        /// </summary>
        internal static IEnumerator Befriend(PartyService party, bool leader, string friendName, System.Action<bool> check, System.Action<PartyService.Friend> done)
        {
            yield return Await(party.RefreshFriends());
            // Iterating a copy keeps the loop independent of any change RemoveFriend makes to
            // Friends.
            PartyService.Friend[] stale = party.Friends.ToArray();

            for (int i = 0; i < stale.Length; i++)
            {
                Task<string> remove = party.RemoveFriend(stale[i]);
                yield return Await(remove);
                A(caa.eei.Cgx() + remove.Result);
            }

            if (leader)
            {
                // Fixed pause before sending the request, while the other side clears its list and
                // then waits up to 120 s for requests.
                yield return new WaitForSecondsRealtime(6f);
                Task<string> add = party.AddFriend(friendName);
                yield return Await(add);
                A(caa.eei.CgY() + add.Result);
                yield return Await(party.RefreshFriends());
                // Matched by display name, unlike the id lookups used elsewhere.
                PartyService.Friend other = party.Friends.Find(f => f.name == friendName);
                check(other != null);
                A(caa.eei.Cgy() + (other != null));
                if (other == null) yield break;
                A(caa.eei.CgZ() + party.StatusOf(other));
                // Up to 180 s for the friend to be both confirmed and online, re-tested on the
                // next line.
                yield return Wait(() => party.IsConfirmed(other.id) && party.IsOnline(other.id), 180f);

                bool confirmed = party.IsConfirmed(other.id) && party.IsOnline(other.id);
                check(confirmed);
                A(caa.eei.Cgz() + confirmed + caa.eei.oc() + party.StatusOf(other) + caa.eei.Pc());
                done(other);

                yield break;
            }

            yield return Wait(() => party.Requests.Count > 0, 120f);
            check(party.Requests.Count > 0);
            A(caa.eei.CHA() + (party.Requests.Count > 0));

            if (party.Requests.Count == 0) yield break;

            // Only the first request is taken, and its sender is not compared with friendName.
            PartyService.FriendRequest request = party.Requests[0];
            Task<string> accept = party.AcceptRequest(request);
            yield return Await(accept);
            A(caa.eei.CHa() + accept.Result);
            // Friends is searched without a refresh, so bob can be null. done(bob) still runs, and
            // RunMatch treats a null friend as failure.
            PartyService.Friend bob = party.Friends.Find(f => f.id == request.id);
            bool mutual = bob != null && party.IsConfirmed(request.id);
            check(mutual);
            A(caa.eei.CHB() + mutual);
            yield return Wait(() => party.IsOnline(request.id), 120f);
            check(party.IsOnline(request.id));
            A(caa.eei.CHb() + party.IsOnline(request.id) + caa.eei.oc() + (bob != null ? party.StatusOf(bob) : caa.eei.IZ()) + caa.eei.Pc());
            done(bob);
        }

        internal static IEnumerator Unfriend(PartyService party, PartyService.Friend friend)
        {
            // Does nothing when there is no friend or the entry is already gone, and the match is
            // by id.
            if (friend == null) yield break;

            PartyService.Friend entry = party.Friends.Find(f => f.id == friend.id);
            if (entry == null) yield break;

            Task<string> remove = party.RemoveFriend(entry);
            yield return Await(remove);
            A(caa.eei.ChH() + remove.Result);
        }

        /// <summary>
        /// Returns the argument after flag b, or null if the flag is absent or last. For example,
        /// with args [exe, b, "3"] it returns "3", and with [exe, b] it returns null.
        /// </summary>
        private static string a(string b)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, b);

            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public static IEnumerator RunMatch(OnlineRoom room, string role, string friendName)
        {
            // Once any Check fails, pass stays false for the rest of the run.
            var pass = true;

            void Check(string what, bool ok)
            {
                pass &= ok;
                A(what + caa.eei.Bq() + ok);
            }

            // A missing or non-numeric value defaults to 2, and only 1 to 3 is accepted. A value
            // of 3 gives 6 seats and a mode of 3, separator, 3.
            int teamSize = int.TryParse(a(caa.eei.CHC()), out int ts) ? ts : 2;

            if (teamSize < 1 || teamSize > 3)
            {
                NetworkLaunch.Finish(false, caa.eei.CHc());
                yield break;
            }

            int seatCount = teamSize * 2;
            string mode = teamSize + caa.eei.bf() + teamSize;
            bool ranked = !string.IsNullOrEmpty(a(caa.eei.Bzg()));
            // Comma-separated player ids in a set, so a duplicate lowers the count and fails the
            // next check.
            var group = new HashSet<string>((a(caa.eei.CaF()) ?? caa.eei.E()).Split(','));
            // A bare flag whose presence alone turns it on.
            bool rivalry = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), caa.eei.CHD()) >= 0;

            // The group must hold exactly one id per seat and include the local player, or the run
            // stops here.
            Check(caa.eei.CHd(), group.Count == seatCount && group.Contains(PlayFabAccount.Instance.PlayerId));

            if (!pass)
            {
                NetworkLaunch.Finish(false, caa.eei.CHE());
                yield break;
            }

            A(caa.eei.CHe() + Application.version + caa.eei.Cgl() + NetworkProtocol.Version + caa.eei.CHF() + NetworkProtocol.SessionType);

            PartyService party = PartyService.Instance;

            if (party == null)
            {
                NetworkLaunch.Finish(false, caa.eei.CHf());
                yield break;
            }

            // Up to 60 s for sign-in, a courtyard menu with no session and configuration loaded.
            // The run continues even if this times out.
            yield return Wait(() =>
            {
                Courtyard cy = Object.FindFirstObjectByType<Courtyard>();

                return PlayFabAccount.Instance.SignedIn && cy != null && cy.Menu != null && !cy.Menu.HasSession && !GameMenu.ConfigurationLoading;
            }, 60f);

            // The two searcher roles befriend and party up, and any other role queues alone.
            bool searcher = role == caa.eei.HZ() || role == caa.eei.CGt();
            PartyService.Friend other = null;
            string lobby = null;

            if (searcher)
            {
                // The lambdas write straight into pass and other. Only the leading role sends the
                // friend request.
                yield return Befriend(party, role == caa.eei.HZ(), friendName, v => pass &= v, f => other = f);

                if (other == null)
                {
                    NetworkLaunch.Finish(false, caa.eei.CHG());
                    yield break;
                }
            }

            // The leader invites, then waits for two party members and two ready players before
            // searching with the rivalry flag.
            if (role == caa.eei.HZ())
            {
                Task<string> invite = party.InviteFriend(other);
                yield return Await(invite);
                A(caa.eei.CHg() + invite.Result);

                yield return Wait(() => party.Members.Count == 2, 120f);
                Check(caa.eei.CHH(), party.Members.Count == 2);

                yield return Wait(() => OnlineRoom.Active && room.PartyRoom && room.ReadyCount == 2, 120f);
                Check(caa.eei.CHh(), OnlineRoom.Active && room.PartyRoom && room.ReadyCount == 2);
                lobby = party.LobbyId;

                Task<string> search = party.FindTeamMatch(rivalry, teamSize);
                yield return Await(search);
                A(caa.eei.CHI() + search.Result);
                Check(caa.eei.CHi(), party.Searching);
            }
            else if (searcher)
            {
                // The second searcher accepts the invite, records the lobby, and waits for the
                // leader's search to show as Searching.
                yield return Wait(() => party.PendingInvite != null, 120f);
                Check(caa.eei.CHJ(), party.PendingInvite != null);

                if (party.PendingInvite == null)
                {
                    NetworkLaunch.Finish(false, caa.eei.CHj());
                    yield break;
                }

                Task<string> join = party.AcceptInvite();
                yield return Await(join);
                A(caa.eei.CHK() + join.Result);
                lobby = party.LobbyId;

                yield return Wait(() => party.Searching, 180f);
                Check(caa.eei.CHk(), party.Searching);
            }
            else
            {
                // A solo role waits 30 s. If it has a ready-file path but no watch code, it then
                // waits up to 120 s for that file, which the watcher branch below writes after
                // verifying itself when both get the same path.
                yield return new WaitForSecondsRealtime(30f);

                string ready = a(caa.eei.CHL());

                if (!string.IsNullOrEmpty(ready) && string.IsNullOrEmpty(a(caa.eei.CHl())))
                {
                    yield return Wait(() => System.IO.File.Exists(ready), 120f);

                    if (!System.IO.File.Exists(ready))
                    {
                        NetworkLaunch.Finish(false, caa.eei.CHM());
                        yield break;
                    }
                }

                // A solo search never uses rivalry.
                Task<string> search = party.FindTeamMatch(false, teamSize);
                yield return Await(search);
                A(caa.eei.CHI() + search.Result);
                Check(caa.eei.CHm(), party.Searching);
            }

            string code = a(caa.eei.CHl());

            if (!string.IsNullOrEmpty(code))
            {
                // Reads a non-public PartyService field by name, so that its string can be
                // compared before and after watching.
                System.Reflection.FieldInfo field = typeof(PartyService).GetField(caa.eei.CHN(), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                string wait = field.GetValue(party) as string;
                Courtyard world = Object.FindFirstObjectByType<Courtyard>();
                room.WatchByCode(world, code);

                // More than 8 snapshots means at least 9 must arrive while watching.
                yield return Wait(() => OnlineRoom.Playing && room.IsWatcher && room.ReceivedSnapshots > 8, 90f);

                bool started = OnlineRoom.Playing && room.IsWatcher && room.ReceivedSnapshots > 8;
                // The search must stay active, and the field must be non-empty and unchanged, so
                // watching does not disturb matchmaking.
                Check(caa.eei.CHn(), started && party.Searching && !string.IsNullOrEmpty(wait) && wait == field.GetValue(party) as string);
                // A spectator must not connect directly or send inputs, and a SpectatorView must
                // exist.
                Check(caa.eei.CHO(), started && !room.DirectConnection && room.SentInputs == 0 && SpectatorView.Current != null);

                if (!pass)
                {
                    NetworkLaunch.Finish(false, caa.eei.CHo());
                    yield break;
                }

                A(caa.eei.CHP() + !room.DirectConnection + caa.eei.CHp() + room.ReceivedSnapshots + caa.eei.CHQ() + room.SentInputs);
                File.WriteAllText(a(caa.eei.CHL()), caa.eei.bGd());
            }

            // Up to 300 s for the room to become a match room in the Playing phase.
            yield return Wait(() => OnlineRoom.Active && room.MatchRoom && room.Phase == RoomPhase.Playing, 300f);

            bool match = OnlineRoom.Active && room.MatchRoom && room.Phase == RoomPhase.Playing;
            Check(caa.eei.CHq() + mode + caa.eei.CHR(), match);

            if (match)
            {
                // The match's team keys must be exactly the ids in the group.
                Check(caa.eei.CHr(), group.SetEquals(party.MatchTeams.Keys));
                Check(caa.eei.CHS(), room.Config != null && room.Config.version == NetworkProtocol.Version && room.SeatCount == seatCount && party.MatchTeamSize == teamSize);
                Check(caa.eei.CHs(), room.World.Trials.Hoops == HoopMode.Standard);
                Check(caa.eei.CHT(), room.ReadyCount == seatCount && room.PlayerCount == seatCount && room.BotMask == 0);

                // Only team values 0 and 1 are counted. With teamSize 2, each must reach 2.
                int zero = 0;
                int one = 0;

                foreach (int team in party.MatchTeams.Values)
                {
                    if (team == 0) zero++;
                    else if (team == 1) one++;
                }

                Check(caa.eei.CHt(), zero == teamSize && one == teamSize);

                // A searcher's partner must land on the local team.
                if (searcher) Check(caa.eei.CHU(), other != null && party.MatchTeams.TryGetValue(other.id, out int team) && team == room.LocalTeam);
                Debug.Log(caa.eei.CHu() + role + caa.eei.CHV() + room.LocalTeam + caa.eei.Cgk() + room.LocalSeat + caa.eei.CgL() + room.ReadyCount + caa.eei.CHv() + room.IsHost + caa.eei.Cgl() + room.Config.version + caa.eei.CHF() + NetworkProtocol.SessionType);
                yield return new WaitForSecondsRealtime(4f);

                Courtyard world = room.World;
                Vector3[] start = new Vector3[seatCount];
                bool[] drove = new bool[seatCount];

                // Start positions are captured before input so that movement can be measured
                // against them.
                for (int i = 0; i < seatCount; i++) start[i] = world.Wizards[i].transform.position;

                // A virtual gamepad holds the left stick up each frame for 6 s of real time,
                // stopping early if play ends.
                Gamepad gamepad = InputSystem.AddDevice<Gamepad>();
                gamepad.MakeCurrent();
                world.Menu.Close();

                try
                {
                    float end = A() + 6f;

                    while (A() < end && OnlineRoom.Playing)
                    {
                        InputSystem.QueueStateEvent(gamepad, new GamepadState { leftStick = Vector2.up });

                        // A seat counts as moved if it is ever more than 2 units from its start.
                        for (int i = 0; i < seatCount; i++) drove[i] |= Vector3.Distance(start[i], world.Wizards[i].transform.position) > 2f;

                        yield return null;
                    }
                }
                finally
                {
                    // Neutral state then removal, so no stick input outlives the loop.
                    InputSystem.QueueStateEvent(gamepad, default(GamepadState));
                    InputSystem.RemoveDevice(gamepad);
                }

                // Every seat, remote ones included, must move, which needs all clients driving at
                // the same time.
                for (int i = 0; i < seatCount; i++) Check(caa.eei.CHW() + i + caa.eei.CHw(), drove[i]);

                Check(caa.eei.CHX(), world.LocalWizard == world.Wizards[room.LocalSeat] && drove[room.LocalSeat]);
                Check(caa.eei.CHx(), room.ReadyCount == seatCount);
            }

            // With the disconnect flag, control passes to RankedDisconnectCheck, and the cleanup
            // below is skipped.
            if (match && !string.IsNullOrEmpty(a(caa.eei.CHY())))
            {
                if (!pass)
                {
                    NetworkLaunch.Finish(false, caa.eei.CHy());
                    yield break;
                }

                yield return RankedDisconnectCheck.Run(room, a(caa.eei.CHY()));
                yield break;
            }

            if (match)
            {
                Check(caa.eei.CHZ(), room.ReadyCount == seatCount);

                Courtyard world = room.World;
                string watch = RankedMatch.MatchId;

                // Before scoring, a ranked run must already have a match id with this mode in the
                // Waiting state.
                if (ranked) Check(caa.eei.CHz(), !string.IsNullOrEmpty(watch) && RankedMatch.Mode == mode && RankedMatch.Status == RankedMatch.State.Waiting);

                // The host places the ember a quarter unit out from goal 0 along its normal, with
                // the reversed normal scaled by 40.
                if (room.IsHost) world.Ember.Teleport(world.Trials.DuelGoal(0) + world.Trials.DuelGoalNormal(0) * 0.25f, -world.Trials.DuelGoalNormal(0) * 40f);

                yield return Wait(() => world.Trials.DuelScore[0] > 0, 15f);
                Check(caa.eei.ChA(), world.Trials.DuelScore[0] > 0);

                // The host forces the match clock forward with the current scores so the match
                // finishes.
                if (room.IsHost) world.Trials.Match.Tick(1801d, world.Trials.DuelScore[0], world.Trials.DuelScore[1], true);

                yield return Wait(() => world.Trials.Match.Finished && room.PostMatchActive, 30f);

                Check(caa.eei.Cha(), world.Trials.Match.Finished && room.PostMatchActive);
                Check(caa.eei.ChB(), room.ReadyCount == seatCount);
                Debug.Log(caa.eei.Chb() + world.Trials.DuelScore[0] + caa.eei.Hs() + world.Trials.DuelScore[1] + caa.eei.CgL() + room.ReadyCount);

                if (ranked)
                {
                    yield return Wait(() =>
                    {
                        RankedMatch.State y = RankedMatch.Status;

                        // Any final status ends the wait, but only Settled with the same mode and
                        // match id passes.
                        return y == RankedMatch.State.Settled || y == RankedMatch.State.Unrated || y == RankedMatch.State.Offline || y == RankedMatch.State.Void || y == RankedMatch.State.Disputed;
                    }, 90f);

                    bool settled = RankedMatch.Status == RankedMatch.State.Settled && RankedMatch.Mode == mode && !string.IsNullOrEmpty(watch) && RankedMatch.MatchId == watch;
                    Check(caa.eei.ChC() + mode + caa.eei.oc() + RankedMatch.Status + caa.eei.Pc(), settled);

                    if (settled) Debug.Log(caa.eei.Chc() + watch + caa.eei.ChD() + RankedMatch.Mode + caa.eei.Chd() + RankedMatch.Status);
                }

                // This wait and the Settled check below also run for unranked matches.
                yield return Wait(() => RankedMatch.PollingDone, 200f);

                Debug.Log(caa.eei.ChE() + RankedMatch.MatchId + caa.eei.Bq() + RankedMatch.Status + caa.eei.Che() + RankedMatch.PollingDone);

                Check(caa.eei.ChF(), RankedMatch.PollingDone && RankedMatch.Status == RankedMatch.State.Settled);
                yield return new WaitForSecondsRealtime(5f);
            }

            // The host waits up to 30 s for the others to leave before leaving itself.
            if (room.IsHost) yield return Wait(() => room.ReadyCount <= 1, 30f);
            if (OnlineRoom.Active)
            {
                Task leave = room.Leave(caa.eei.E());
                yield return Await(leave);
            }

            yield return Wait(() => !party.MatchmakingActive, 30f);
            Check(caa.eei.Chf(), !party.MatchmakingActive);

            // After the match, searchers must still share the original lobby with exactly their
            // partner.
            if (searcher) Check(caa.eei.ChG(), party.InParty && party.LobbyId == lobby && party.Members.Count == 2 && other != null && party.IsMember(other.id));

            yield return new WaitForSecondsRealtime(5f);

            // Searchers leave the party and remove the friend so later runs start from empty
            // lists.
            if (searcher)
            {
                yield return Await(party.LeaveParty());
                yield return Unfriend(party, other);
            }

            // Leaves again only if a room is still active after the first leave.
            if (OnlineRoom.Active)
            {
                Task leave = room.Leave(caa.eei.E());
                yield return Await(leave);
            }

            // Reports the combined result, labelled with mode and role.
            NetworkLaunch.Finish(pass, mode + caa.eei.Chg() + role + caa.eei.Hc());
        }
    }
}
