/*
 * Drives one of three game processes through a scripted party test: friendship setup, a party
 * invite, a two-player party match that a third player joins while it runs, and a shared hangout
 * afterwards. Each process reads its role, the three player ids and a shared directory path from
 * launch arguments. The processes coordinate only through marker files in that directory: one
 * process writes a marker and another polls for it. Every result goes through the local Check
 * closure, and NetworkLaunch.Finish reports the combined outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Verifies friend requests, party invites and the shared party match across three
    /// PlayFab identities running in separate game processes. The processes coordinate
    /// through marker files in a shared directory.
    /// </summary>
    internal static class PartyInviteCheck
    {
        private static string Arg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, name);
            // Returns the value that follows the named flag, or the caa.eei.E() fallback when the
            // flag is absent or is the last argument.
            return index < 0 || index + 1 >= args.Length ? caa.eei.E() : args[index + 1];
        }

        private static IEnumerator Wait(Func<bool> done, float timeout = 120)
        {
            return PartyMatchCheck.Wait(done, timeout);
        }

        private static IEnumerator Task(Task task)
        {
            return PartyMatchCheck.Await(task);
        }

        private static void Write(string name)
        {
            // Only the file's existence is read back (see Has), so the written text does not
            // matter.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Arg(caa.eei.aLF()), name), caa.eei.eV());
        }

        private static bool Has(string name)
        {
            return System.IO.File.Exists(System.IO.Path.Combine(Arg(caa.eei.aLF()), name));
        }

        private static bool Shared(string name)
        {
            // True only when the marker exists under all three prefixes, i.e. every process has
            // written its copy.
            return Has(caa.eei.BZS() + name) && Has(caa.eei.BZs() + name) && Has(caa.eei.BZT() + name);
        }

        private static void Log(string line)
        {
            Debug.Log(caa.eei.aLG() + line);
        }

        /// <summary>
        /// The sender adds the friend and marks the request as sent; the receiver waits for that
        /// marker and the pending request, then accepts it. Both sides finally wait until the
        /// friendship is confirmed and the friend is online.
        /// </summary>
        private static IEnumerator Befriend(
            PartyService party, bool send, string id, string name, string pair, Action<string, bool> check)
        {
            if (send)
            {
                Task<string> add = party.AddFriend(name);
                yield return Task(add);
                Log(caa.eei.CGP() + pair + caa.eei.wV() + add.Result);
                check(pair + caa.eei.CGp(), !party.IsConfirmed(id));
                Write(pair + caa.eei.CGO());
            }
            else
            {
                yield return Wait(() => Has(pair + caa.eei.CGO()) &&
                    party.Requests.Exists(r => r.id == id));
                PartyService.FriendRequest pending = party.Requests.Find(r => r.id == id);
                check(pair + caa.eei.CGQ(), pending != null);
                if (pending == null) yield break;
                check(pair + caa.eei.CGq(), !party.IsConfirmed(id));
                yield return Task(party.AcceptRequest(pending));
            }
            yield return Wait(() => party.IsConfirmed(id) && party.IsOnline(id));
            check(pair + caa.eei.CGR(), party.IsConfirmed(id) && party.IsOnline(id));
        }

        public static IEnumerator Run(OnlineRoom room)
        {
            bool pass = true;
            // Uses &= so one failed check makes the final result false, while later checks still
            // run and are logged.
            void Check(string what, bool ok) { pass &= ok; Log(what + caa.eei.Bq() + ok); }

            string role = Arg(caa.eei.CEN());
            string leaderId = Arg(caa.eei.CGr()), friendId = Arg(caa.eei.CGS());
            string thirdId = Arg(caa.eei.CGs());
            HashSet<string> expected = new HashSet<string> { leaderId, friendId, thirdId };
            PartyService party = PartyService.Instance;
            // A count below 3 catches duplicate ids and missing arguments, since two absent ids
            // both become the same fallback value.
            if (party == null || expected.Count != 3 || !expected.Contains(PlayFabAccount.Instance.PlayerId) ||
                !System.IO.Directory.Exists(Arg(caa.eei.aLF())))
            {
                NetworkLaunch.Finish(false, caa.eei.CGT());
                yield break;
            }
            // Waits up to 60 s for the courtyard menu to exist with no session and no
            // configuration loading. Nothing checks the result afterwards.
            yield return Wait(() =>
            {
                Courtyard yard = UnityEngine.Object.FindFirstObjectByType<Courtyard>();
                return yard != null && yard.Menu != null && !yard.Menu.HasSession &&
                    !GameMenu.ConfigurationLoading;
            }, 60);

            // Friends this role is about to befriend again are removed first, so every friendship
            // starts from a fresh request.
            string[] unexpectedIds = role == caa.eei.CGt() ? new string[] { leaderId, thirdId } : new string[] { friendId };
            // Refreshes first so the removal loop sees the server's current list.
            yield return Task((party.RefreshFriends()));
            HashSet<string> startFriends = new HashSet<string>();
            // Iterates a ToArray snapshot, so removing friends does not change the list being
            // walked. Friends not marked for removal are kept in startFriends for the comparison
            // at the end.
            foreach (var f in party.Friends.ToArray())
            {
                if (Array.IndexOf(unexpectedIds, f.id) >= 0) yield return Task(party.RemoveFriend(f));
                else startFriends.Add(f.id);
            }

            // All three processes must reach the cleaned state before any friend request is sent.
            Write(role + caa.eei.CGU());
            // Blocks up to 60 s until all three processes have written their marker, and the
            // following Check re-evaluates the condition.
            yield return Wait(() => Shared(caa.eei.CGM()), 60);
            Check(caa.eei.CGu(), Shared(caa.eei.CGM()));
            // Aborts before befriending, because later steps depend on all processes being in
            // step.
            if (!pass) { NetworkLaunch.Finish(false, caa.eei.CGV()); yield break; }

            // First pairing: the role caa.eei.CGt() sends a request to thirdId, and the role
            // caa.eei.CGv() receives one from friendId.
            if (role == caa.eei.CGt() || role == caa.eei.CGv())
                yield return Befriend(party, role == caa.eei.CGt(),
                    role == caa.eei.CGt() ? thirdId : friendId, Arg(caa.eei.CGW()),
                    caa.eei.CGw(), Check);

            // Second pairing, for every role except caa.eei.CGv(): the role caa.eei.HZ() sends to
            // friendId and the remaining roles receive from leaderId. The caa.eei.CGt() role
            // therefore sends in the first pairing and receives in this one.
            if (role != caa.eei.CGv())
                yield return Befriend(party, role == caa.eei.HZ(),
                    role == caa.eei.HZ() ? friendId : leaderId, Arg(caa.eei.CEn()),
                    caa.eei.CGX(), Check);

            // Stops before any party step if a friendship was not confirmed.
            if (!pass) { NetworkLaunch.Finish(false, caa.eei.CGx()); yield break; }

            // The join request probe is selected by its own launch argument.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), caa.eei.CGY()) >= 0)
            {
                // Hands the rest of the run to the join-request probe, and skips everything below.
                yield return PartyJoinRequestCheck.Run(room);
                yield break;
            }

            // Each branch overwrites this with party.LobbyId after joining, and the final check
            // compares it to prove the lobby survived the match.
            string lobbyId = caa.eei.E();
            if (role == caa.eei.HZ())
            {
                yield return Task(party.InviteFriend(party.Friends.Find(f => f.id == friendId)));
                // Waits until this process hosts a hangout with two ready players, meaning the
                // invited friend has arrived.
                yield return Wait(() => OnlineRoom.InHangout && room.IsHost && room.ReadyCount == 2);
                Check(caa.eei.CGy(), OnlineRoom.InHangout && room.IsHost && room.ReadyCount == 2);
                lobbyId = party.LobbyId;
                // Starts a one-versus-one match, so only two of the three members play.
                party.StartPartyMatch(PartyPreset.OneVsOne, false);
                yield return Wait(() => OnlineRoom.Playing && room.PartyRoom && !room.Hangout &&
                    room.ReadyCount == 2, 90);
                Check(caa.eei.CGZ(), OnlineRoom.Playing && room.PartyRoom && !room.Hangout &&
                    room.ReadyCount == 2);

                // The third player joins the party while the match is running.
                yield return Wait(() => party.IsMember(thirdId));
                Check(caa.eei.CGz(), party.Members.Count == 3 && party.IsMember(thirdId));
                yield return Wait(() => party.Member(thirdId) != null && party.LabelOf(party.Member(thirdId)) == caa.eei.Byd(), 45);
                Check(caa.eei.CgA(), party.Member(thirdId) != null && party.LabelOf(party.Member(thirdId)) == caa.eei.Byd());
                Check(caa.eei.Cga(), OnlineRoom.Playing && room.PartyRoom && !room.Hangout &&
                    room.ReadyCount == 2);

                // This marker comes from the third process only after it has confirmed it stayed
                // outside the running room. Only then does the host forfeit and end the match.
                yield return Wait(() => Has(caa.eei.CGm()), 45);
                Check(caa.eei.CgB(), Has(caa.eei.CGm()));
                room.World.Trials.Match.Forfeit(0);
                yield return Wait(() => room.PostMatchActive, 30);
                Check(caa.eei.Cgb(), room.PostMatchActive);

                // If the third member is missing, the ?. operator passes null, so the check cannot
                // match a real name.
                Check(caa.eei.CgC(), room.PartyArriving().Contains(party.Member(thirdId)?.name));
                room.PickNext(2);
            }
            else if (role == caa.eei.CGt())
            {
                // Waits for the invite from leaderId, then accepts it and records the lobby.
                yield return Wait(() => party.PendingInvite?.fromId == leaderId);
                Check(caa.eei.Cgc(), party.PendingInvite?.fromId == leaderId);
                yield return Task(party.AcceptInvite());
                lobbyId = party.LobbyId;
                yield return Wait(() => OnlineRoom.Playing && room.PartyRoom && !room.Hangout &&
                    room.ReadyCount == 2, 90);
                Check(caa.eei.CgD(), OnlineRoom.Playing && room.PartyRoom && !room.Hangout &&
                    room.ReadyCount == 2 && !party.IsLeader && party.Leader?.id == leaderId);

                // Invite the third player from the non-host seat once the party is closed.
                yield return Wait(() => !party.PartyOpen, 20);
                PartyService.Friend inviteThird = party.Friends.Find(f => f.id == thirdId);
                Task<string> store = party.InviteFriend(inviteThird);
                yield return Task(store);
                Log(caa.eei.Cgd() + store.Result);
                // Handshake: waits for the third process to report the invite arrived, then
                // confirms the invite is recorded and writes an acknowledgement.
                yield return Wait(() => Has(caa.eei.CGN()), 60);
                Check(caa.eei.CgE(), Has(caa.eei.CGN()) && party.IsInvited(thirdId));
                Write(caa.eei.CGn());

                yield return Wait(() => party.IsMember(thirdId));
                Check(caa.eei.Cge(), party.Members.Count == 3 && party.Leader?.id == leaderId &&
                    party.LobbyId == lobbyId);
                // Waits up to 90 s because the host ends the match only after the third member's
                // marker, then marks this seat ready for the post-match step.
                yield return Wait(() => room.PostMatchActive, 90);
                Check(caa.eei.CgF(), room.PostMatchActive);
                room.SetPostReady(true);
            }
            else
            {
                // Waits up to 240 s for the invite from friendId and records whether it arrived
                // before anything else is checked.
                yield return Wait(() => party.PendingInvite?.fromId == friendId, 240);
                Check(caa.eei.Cgf(), party.PendingInvite?.fromId == friendId);
                // Before accepting, this player must be in neither a party nor a room.
                Check(caa.eei.CgG(), !party.InParty && !OnlineRoom.Active);
                // Tells the inviter the invite arrived; the inviter answers with the marker
                // awaited next.
                Write(caa.eei.CGN());
                yield return Wait(() => Has(caa.eei.CGn()), 45);
                // Waits 3 s of real time, unaffected by time scale, and then re-checks that the
                // invite is still pending and the player is still outside any party.
                yield return new WaitForSecondsRealtime(3);
                Check(caa.eei.Cgg(), party.PendingInvite?.fromId == friendId && !party.InParty);
                yield return Task(party.AcceptInvite());
                lobbyId = party.LobbyId;
                // The party must reach three members under leaderId and be closed to newcomers.
                yield return Wait(() => party.Members.Count == 3 && party.Leader?.id == leaderId &&
                    !party.PartyOpen, 60);
                Check(caa.eei.CgH(), party.Members.Count == 3 && party.Leader?.id == leaderId);
                // Joining during the match must leave this player outside the room, with the
                // current journey detail containing the expected text.
                yield return Wait(() => !OnlineRoom.Active && party.CurrentJourney != null && party.CurrentJourney.detail.Contains(caa.eei.CGo()), 45);
                Check(caa.eei.Cgh(), !OnlineRoom.Active && !party.PartyOpen && party.CurrentJourney != null && party.CurrentJourney.detail.Contains(caa.eei.CGo()));
                // Waits a further 3 s and re-checks that this player has not been pulled into the
                // room.
                yield return new WaitForSecondsRealtime(3);
                Check(caa.eei.CgI(), !OnlineRoom.Active);
                // Releases the host's forfeit, which waits on this marker.
                Write(caa.eei.CGm());
            }

            // All three members meet in the hangout after the match.
            yield return Wait(() => OnlineRoom.InHangout && room.Phase == RoomPhase.Playing &&
                room.ReadyCount == 3);
            // Three ready players means the third member has come into the post-match hangout.
            Check(caa.eei.Cgi(), OnlineRoom.InHangout && room.Phase == RoomPhase.Playing &&
                room.ReadyCount == 3);

            // The lobby id recorded when this process joined must be unchanged, and the leader the
            // same.
            Check(caa.eei.CgJ(), party.LobbyId == lobbyId &&
                party.Members.Count == 3 && party.Leader?.id == leaderId);
            Check(caa.eei.Cgj(), room.World != null && room.World.PersonalCommons &&
                room.World.LocalEmber.wizard == room.World.LocalWizard);
            Debug.Log(caa.eei.CgK() + role + caa.eei.Cgk() + room.LocalSeat + caa.eei.CgL() +
                room.ReadyCount + caa.eei.Cgl() + 45u);
            // Each process writes its own done marker and waits up to 45 s until all three exist
            // before leaving, so no one leaves while others still check.
            Write(role + caa.eei.CgM());
            yield return Wait(() => Shared(caa.eei.bNo()), 45);
            Check(caa.eei.Cgm(), Shared(caa.eei.bNo()));

            // Leave the party and room, then restore the friend list seen at the start.
            yield return Task(party.LeaveParty());
            // Leaves the room only if one is still active after leaving the party.
            if (OnlineRoom.Active) yield return Task(room.Leave(caa.eei.E()));
            yield return Task(party.RefreshFriends());
            // Friends re-added during the run are removed again. The list is refreshed before and
            // after so the comparison reads server state.
            foreach (var f in party.Friends.ToArray())
                if (Array.IndexOf(unexpectedIds, f.id) >= 0) yield return Task(party.RemoveFriend(f));
            yield return Task(party.RefreshFriends());
            HashSet<string> endFriends = new HashSet<string>();
            foreach (var f in party.Friends) endFriends.Add(f.id);
            // Passes only if the friend ids equal the set recorded before any changes.
            Check(caa.eei.CgN(), endFriends.SetEquals(startFriends));

            // Reports the accumulated result; any earlier failed check makes it false.
            NetworkLaunch.Finish(pass, caa.eei.Cgn());
        }
    }
}
