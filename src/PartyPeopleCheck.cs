/*
 * Runs one side of a two-client party test as a coroutine, branching on the leader flag so that
 * each client follows the half that mirrors the other. Each step either starts a PartyService or
 * OnlineRoom action and awaits its Task, or polls a condition with a timeout and then re-checks
 * it. The local Check folds every result into a shared pass flag without stopping the run. The two
 * halves stay in step only through the waits and the fixed realtime pauses. The leader ends by
 * killing its own process, while the guest reports through NetworkLaunch.Finish.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    /// Online test of the party flow between two clients. The leader befriends a guest, invites them and
    /// hands over leadership. It then plays a party match, votes in rematches, kicks the guest and invites
    /// them again. The guest accepts, plays along, leaves the party and unfriends.
    internal static class PartyPeopleCheck
    {
        private static void Log(string b) { UnityEngine.Debug.Log(caa.eei.aLG() + b); }
        /// <summary>
        /// Appends the current Unix time in milliseconds, giving a wall-clock stamp that can be
        /// compared between the two processes, unlike the per-process realtimeSinceStartup.
        /// </summary>
        private static void Mark(string b)
        {
            UnityEngine.Debug.Log(caa.eei.BZU() + b + caa.eei.Bq() + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        private static float Now() { return Time.realtimeSinceStartup; }
        /// <summary>
        /// Wait takes a condition and a timeout in seconds; callers evaluate the condition again
        /// afterwards, so whether a wait succeeded is judged here rather than by the wait itself.
        /// </summary>
        private static IEnumerator Wait(Func<bool> b, float c) { return PartyMatchCheck.Wait(b, c); }
        private static IEnumerator Await(Task b) { return PartyMatchCheck.Await(b); }

        /// <summary>
        /// room is the OnlineRoom both branches observe, leader selects the branch, and friendName
        /// is passed to PartyMatchCheck.Befriend to find the other client.
        /// </summary>
        public static IEnumerator Run(OnlineRoom room, bool leader, string friendName)
        {
            // When the process was started with a particular command-line argument,
            // PartyInviteCheck.Run takes over and nothing below runs.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), caa.eei.ard()) >= 0) { yield return PartyInviteCheck.Run(room); yield break; }

            // pass starts true and is only ever ANDed, by Check and by the Befriend callback, so
            // one false result fails the whole run.
            var pass = true;
            var party = PartyService.Instance;
            PartyService.Friend other = null;
            // Logs the label with its outcome and records it, but never aborts: later steps still
            // run after a failed check.
            void Check(string what, bool ok)
            {
                pass &= ok;
                PartyPeopleCheck.Log(what + caa.eei.Bq() + ok);
            }
            // HostReady needs this client to be the room host with a ReadyCount of 2, meaning both
            // players in the hangout; GuestReady is the non-host view of the same state.
            bool InHangout() { return OnlineRoom.InHangout && room.Phase == RoomPhase.Playing; }
            bool HostReady() { return InHangout() && room.IsHost && room.ReadyCount == 2; }
            bool GuestReady() { return InHangout() && !room.IsHost && room.GuestReady; }
            // Looks the friend up by id on every call, so it follows the current membership and
            // may return null; callers test for null before using it, and other is known to be
            // non-null past the early exit below.
            PartyService.PartyMember Mate() { return party.Member(other.id); }

            if (party == null) { NetworkLaunch.Finish(false, caa.eei.CHf()); yield break; }
            // Waits up to 60 seconds for the Courtyard menu to exist with no session and no
            // configuration loading; the outcome is not checked and the run goes on either way.
            yield return PartyPeopleCheck.Wait(() => { var mf = UnityEngine.Object.FindFirstObjectByType<Courtyard>(); return mf != null && mf.Menu != null && !mf.Menu.HasSession && !GameMenu.ConfigurationLoading; }, 60f);

            // Befriend reports through callbacks: its success goes into pass and the matched
            // friend into other.
            yield return PartyMatchCheck.Befriend(party, leader, friendName, ok => pass &= ok, f => other = f);
            if (other == null) { NetworkLaunch.Finish(false, caa.eei.CHG()); yield break; }
            yield return PartyPeopleCheck.Wait(() => party.ChannelUp, 20f);
            if (leader)
            {
                // The guest polls for a pending invite for up to 120 seconds, so this pause stays
                // well inside that window.
                yield return new WaitForSecondsRealtime(8f);
                var invite = party.InviteFriend(other);
                yield return PartyPeopleCheck.Await(invite);
                PartyPeopleCheck.Log(caa.eei.CHg() + invite.Result);
                yield return PartyPeopleCheck.Wait(HostReady, 180f);
                Check(caa.eei.Chh(), HostReady());
                yield return PartyPeopleCheck.Wait(() => Mate() != null && party.StateOf(Mate()) == PartyMemberState.Together, 15f);
                // When no member is found, a fixed placeholder text is logged in place of the
                // label, and the check fails.
                Check(caa.eei.ChI() + (Mate() != null ? party.LabelOf(Mate()) : caa.eei.ZD()) + caa.eei.Pc(), Mate() != null && party.LabelOf(Mate()) == caa.eei.ByE());
                yield return new WaitForSecondsRealtime(3f);
                PartyPeopleCheck.Mark(caa.eei.Chi());
                // Hands leadership to the guest; the check then expects this client to no longer
                // lead and the leader name to equal the friend's name.
                var handover = party.MakeLeader(Mate());
                yield return PartyPeopleCheck.Await(handover);
                PartyPeopleCheck.Log(caa.eei.ChJ() + handover.Result);
                Check(caa.eei.Chj(), !party.IsLeader && party.LeaderName == other.name);
                // The guest hosts the hangout after the handover, then gives leadership back;
                // these waits mirror the guest branch's MakeLeader call and its 5-second pause.
                yield return PartyPeopleCheck.Wait(GuestReady, 90f);
                if (GuestReady()) PartyPeopleCheck.Mark(caa.eei.ChK());
                Check(caa.eei.Chk(), GuestReady());
                yield return PartyPeopleCheck.Wait(() => party.IsLeader, 90f);
                Check(caa.eei.ChL(), party.IsLeader);
                yield return PartyPeopleCheck.Wait(HostReady, 90f);
                Check(caa.eei.Chl(), HostReady());
                yield return new WaitForSecondsRealtime(4f);
                party.StartPartyMatch(PartyPreset.TogetherVsBots, false);
                yield return PartyPeopleCheck.Wait(() => OnlineRoom.Playing && room.PartyRoom && !room.Hangout && !room.World.Trials.Match.Finished, 60f);
                Check(caa.eei.ChM(), OnlineRoom.Playing && !room.Hangout);
                yield return new WaitForSecondsRealtime(4f);
                // Forfeiting ends the match at once so that the post-match phase, and the rematch
                // votes, can be tested.
                room.World.Trials.Match.Forfeit(0);
                yield return PartyPeopleCheck.Wait(() => room.PostMatchActive, 20f);
                // The epoch is recorded so a new match can be detected by its change.
                var epoch = room.MatchEpoch;
                yield return new WaitForSecondsRealtime(3f);
                // One PickNext vote alone must not start a rematch: the epoch stays the same and
                // exactly one entry waits in the post lobby.
                room.PickNext(1);
                yield return new WaitForSecondsRealtime(2f);
                Check(caa.eei.Chm(), room.MatchEpoch == epoch && room.PostLobby.Waiting.Length == 1);
                room.PickNext(1);
                yield return PartyPeopleCheck.Wait(() => room.MatchEpoch != epoch && !room.World.Trials.Match.Finished, 30f);
                // The second vote must advance the epoch by exactly one. ReadyCount minus
                // Teams.Count of the bot mask must be 1; for example, 4 ready with a Teams.Count
                // of 3 passes.
                Check(caa.eei.ChN(), room.MatchEpoch == epoch + 1 && room.ReadyCount - Teams.Count(room.BotMask, room.SeatCount) == 1);
                // The guest stays behind after the rematch starts, so its state is expected to
                // turn Away, and its label must change to a further value within 60 seconds.
                yield return PartyPeopleCheck.Wait(() => Mate() != null && party.StateOf(Mate()) == PartyMemberState.Away, 20f);
                Check(caa.eei.Chn() + (Mate() != null ? party.LabelOf(Mate()) : caa.eei.ZD()) + caa.eei.Pc(), Mate() != null && party.LabelOf(Mate()) == caa.eei.ChO());
                yield return PartyPeopleCheck.Wait(() => Mate() != null && party.LabelOf(Mate()) == caa.eei.Byd(), 60f);
                Check(caa.eei.Cho(), Mate() != null && party.LabelOf(Mate()) == caa.eei.Byd());
                Check(caa.eei.ChP(), room.ReadyCount - Teams.Count(room.BotMask, room.SeatCount) == 1);
                yield return new WaitForSecondsRealtime(2f);
                room.World.Trials.Match.Forfeit(0);
                yield return PartyPeopleCheck.Wait(() => room.PostMatchActive, 20f);
                yield return new WaitForSecondsRealtime(2f);
                // After the second forfeit exactly one party arrival is expected before
                // PickNext(2) leads both clients back to the hangout.
                Check(caa.eei.Chp(), room.PartyArriving().Count == 1);
                room.PickNext(2);
                yield return PartyPeopleCheck.Wait(HostReady, 90f);
                Check(caa.eei.ChQ(), HostReady());
                yield return new WaitForSecondsRealtime(4f);
                PartyPeopleCheck.Mark(caa.eei.Chq());
                var kick = party.Kick(Mate());
                yield return PartyPeopleCheck.Await(kick);
                PartyPeopleCheck.Log(caa.eei.ChR() + kick.Result);
                // After the kick this client remains in a party of one, and the room must drop to
                // a single ready player.
                Check(caa.eei.Chr(), party.Members.Count == 1 && party.InParty);
                yield return PartyPeopleCheck.Wait(() => room.ReadyCount == 1, 20f);
                Check(caa.eei.ChS(), room.ReadyCount == 1);
                yield return new WaitForSecondsRealtime(6f);
                // Re-invites the kicked guest, reusing the invite variable from the first
                // invitation.
                invite = party.InviteFriend(other);
                yield return PartyPeopleCheck.Await(invite);
                PartyPeopleCheck.Log(caa.eei.Chs() + invite.Result);
                yield return PartyPeopleCheck.Wait(HostReady, 180f);
                Check(caa.eei.ChT(), HostReady());
                yield return new WaitForSecondsRealtime(5f);
                PartyPeopleCheck.Mark(caa.eei.Cht());
                UnityEngine.Debug.Log(caa.eei.aKK() + (pass ? caa.eei.bLC() : caa.eei.bLb()) + caa.eei.ChU());
                // One frame passes after the verdict is logged, then the process is killed, so the
                // leader never reaches NetworkLaunch.Finish below.
                yield return null;
                Process.GetCurrentProcess().Kill();
                yield break;
            }
            else
            {
                yield return PartyPeopleCheck.Wait(() => party.PendingInvite != null, 120f);
                // Without an invite there is no partner to test with, so the guest fails at once
                // instead of running every check into its timeout.
                if (party.PendingInvite == null) { NetworkLaunch.Finish(false, caa.eei.CHj()); yield break; }
                var accept = party.AcceptInvite();
                yield return PartyPeopleCheck.Await(accept);
                PartyPeopleCheck.Log(caa.eei.CHK() + accept.Result);
                yield return PartyPeopleCheck.Wait(GuestReady, 120f);
                Check(caa.eei.Chu(), GuestReady());
                yield return PartyPeopleCheck.Wait(() => party.IsLeader, 120f);
                Check(caa.eei.ChV(), party.IsLeader);
                yield return PartyPeopleCheck.Wait(HostReady, 120f);
                Check(caa.eei.Chv(), HostReady());
                yield return new WaitForSecondsRealtime(5f);
                var handover = party.MakeLeader(Mate());
                yield return PartyPeopleCheck.Await(handover);
                PartyPeopleCheck.Log(caa.eei.ChW() + handover.Result);
                Check(caa.eei.Chw(), !party.IsLeader);
                yield return PartyPeopleCheck.Wait(GuestReady, 120f);
                Check(caa.eei.ChX(), GuestReady());
                yield return PartyPeopleCheck.Wait(() => OnlineRoom.Playing && room.PartyRoom && !room.Hangout, 120f);
                yield return PartyPeopleCheck.Wait(() => room.PostMatchActive, 60f);
                Check(caa.eei.Chx(), room.PostMatchActive);
                yield return PartyPeopleCheck.Wait(() => room.PostLobbyClosed, 60f);
                // The post lobby must be closed with a specific closing note while the post-match
                // phase is still active.
                Check(caa.eei.ChY(), room.PostMatchActive && room.PostLobbyClosed && room.PostLobby.closedNote == caa.eei.vt());
                Check(caa.eei.Chy(), party.Away);
                yield return new WaitForSecondsRealtime(8f);
                Button button = null;
                // Scans every Button for one whose child Text equals a fixed label and that is
                // interactable and active; if several match, the last one found is kept.
                foreach (Button x in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                {
                    var label = x.GetComponentInChildren<Text>();
                    if (label != null && label.text == caa.eei.hw() && x.interactable && x.gameObject.activeInHierarchy) button = x;
                }
                Check(caa.eei.ChZ(), button != null);
                // Without a matching button the room is left directly, so the flow can continue
                // even though the check failed.
                if (button != null) button.onClick.Invoke(); else room.LeaveRoom();
                yield return PartyPeopleCheck.Wait(() => !OnlineRoom.Active, 20f);
                yield return new WaitForSecondsRealtime(3f);
                var journey = party.CurrentJourney;
                // After leaving, the party must be closed and the current journey's detail must
                // contain a fixed text; a placeholder is logged when there is no journey.
                Check(caa.eei.Chz() + (journey != null ? journey.detail : caa.eei.CIA()) + caa.eei.Pc(), !OnlineRoom.Active && !party.PartyOpen && journey != null && journey.detail.Contains(caa.eei.CGo()));
                yield return PartyPeopleCheck.Wait(GuestReady, 150f);
                Check(caa.eei.CIa(), GuestReady());
                // This waits for the leader's kick, after which the guest must be out of both the
                // party and the room.
                yield return PartyPeopleCheck.Wait(() => !party.InParty, 90f);
                if (!party.InParty) PartyPeopleCheck.Mark(caa.eei.CIB());
                Check(caa.eei.CIb(), !party.InParty);
                yield return PartyPeopleCheck.Wait(() => !OnlineRoom.Active, 20f);
                Check(caa.eei.CIC(), !OnlineRoom.Active);
                yield return PartyPeopleCheck.Wait(() => party.PendingInvite != null, 150f);
                Check(caa.eei.CIc(), party.PendingInvite != null);
                // Accepts only when an invite arrived; otherwise the failed check is recorded and
                // the run continues.
                if (party.PendingInvite != null) { var again = party.AcceptInvite(); yield return PartyPeopleCheck.Await(again); PartyPeopleCheck.Log(caa.eei.CID() + again.Result); }
                yield return PartyPeopleCheck.Wait(GuestReady, 120f);
                Check(caa.eei.CId(), GuestReady());
                yield return PartyPeopleCheck.Wait(() => party.IsLeader, 120f);
                if (party.IsLeader) PartyPeopleCheck.Mark(caa.eei.CIE());
                Check(caa.eei.CIe(), party.IsLeader);
                yield return new WaitForSecondsRealtime(3f);
                // Leaves the party and unfriends, then leaves the room only if it is still active.
                yield return PartyPeopleCheck.Await(party.LeaveParty());
                yield return PartyMatchCheck.Unfriend(party, other);
                if (OnlineRoom.Active) { var leave = room.Leave(caa.eei.E()); yield return PartyPeopleCheck.Await(leave); }
            }
            // Only the guest reaches this line, since the leader's branch ends by killing its
            // process.
            NetworkLaunch.Finish(pass, caa.eei.CIF());
        }
    }
}
