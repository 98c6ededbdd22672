/*
 * Runs a scripted party-join scenario in one of three processes, choosing its role from a phase
 * command-line argument and taking the three player ids from other arguments. The processes
 * coordinate through marker files in a shared directory, also named on the command line: one
 * process writes a file with Mark and the others poll for it with Marked or File.Exists. Each
 * assertion goes through Check, which logs a line and folds its result into one pass flag. At the
 * end, every process reports pass or fail through NetworkLaunch.Finish.
 */
using System.IO;
using UnityEngine;

namespace Torrinex
{
    static class PartyJoinRequestCheck
    {
        /// <summary>
        /// Returns the argument that follows the given flag, or caa.eei.E() when the flag is absent
        /// or is the last argument.
        /// </summary>
        static string Arg(string name)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length) return caa.eei.E();
            return args[index + 1];
        }

        /// <summary>
        /// A marker is a file whose name is a fixed prefix plus the given name, inside the
        /// directory given by a command-line argument; Mark and Marked must build the path the same
        /// way.
        /// </summary>
        static bool Marked(string name)
        {
            return File.Exists(Path.Combine(Arg(caa.eei.aLF()), caa.eei.BZt() + name));
        }

        static void Mark(string name)
        {
            File.WriteAllText(Path.Combine(Arg(caa.eei.aLF()), caa.eei.BZt() + name), caa.eei.eV());
        }

        /// <summary>
        /// The default 150-second timeout applies to every wait that does not pass its own.
        /// </summary>
        static System.Collections.IEnumerator Wait(System.Func<bool> until, float timeout = 150f)
        {
            return PartyMatchCheck.Wait(until, timeout);
        }

        static System.Collections.IEnumerator Await(System.Threading.Tasks.Task task)
        {
            return PartyMatchCheck.Await(task);
        }

        public static System.Collections.IEnumerator Run(OnlineRoom room)
        {
            bool pass = true;
            // pass only ever moves from true to false, so a single failed Check makes the whole
            // run report failure.
            void Check(string text, bool ok)
            {
                pass &= ok;
                Debug.Log(caa.eei.aLG() + text + caa.eei.Bq() + ok);
            }
            string phase = Arg(caa.eei.CEN());
            string leader = Arg(caa.eei.CGr()), friend = Arg(caa.eei.CGS()), third = Arg(caa.eei.CGs());
            PartyService party = PartyService.Instance;

            if (phase == caa.eei.HZ())
            {
                // Invites the friend, then expects two join requests from the third player: it
                // declines the first and accepts the second.
                yield return Await(party.InviteFriend(party.Friends.Find(f => f.id == friend)));
                yield return Wait(() => party.IsMember(friend));
                Check(caa.eei.Cgp(), party.IsMember(friend));
                yield return Wait(() => party.JoinRequests.Count > 0);

                var first = party.JoinRequests.Find(r => r.player == third);
                Check(caa.eei.CgQ(), first != null && !party.IsMember(third));
                // Stops here because the later steps read first.id.
                if (first == null) { NetworkLaunch.Finish(false, caa.eei.Cgq()); yield break; }
                yield return Await(party.DecidePartyJoinRequest(first, false));
                Mark(caa.eei.Ib());
                // Waits for a join request from the third player whose id differs from the
                // declined one, which is the resubmitted request.
                yield return Wait(() => party.JoinRequests.Exists(r => r.player == third && r.id != first.id));

                var second = party.JoinRequests.Find(r => r.player == third && r.id != first.id);
                Check(caa.eei.CgR(), second != null && !party.IsMember(third));
                if (second == null) { NetworkLaunch.Finish(false, caa.eei.Cgr()); yield break; }
                yield return Await(party.DecidePartyJoinRequest(second, true));
                Mark(caa.eei.hz());
                yield return Wait(() => party.IsMember(third));
                Check(caa.eei.CgS(), party.Members.Count == 3);
            }
            else if (phase == caa.eei.CGt())
            {
                // Accepts the leader's invite, then waits for the decline marker before checking
                // that it sees no pending join requests.
                yield return Wait(() => party.PendingInvite?.fromId == leader);
                yield return Await(party.AcceptInvite());
                yield return Wait(() => File.Exists(Path.Combine(Arg(caa.eei.aLF()), caa.eei.BZt() + caa.eei.Ib())));
                Check(caa.eei.Cgs(), party.JoinRequests.Count == 0);
                yield return Wait(() => party.IsMember(third));
                Check(caa.eei.CgT(), party.Leader?.id == leader && party.Members.Count == 3);
            }
            else
            {
                // Waits until the friend is listed and CanRequestParty allows a request, then asks
                // to join the friend's party.
                yield return Wait(() => party.Friends.Exists(f => f.id == friend) && party.CanRequestParty(party.Friends.Find(f => f.id == friend)));
                var first = party.Friends.Find(f => f.id == friend);
                Check(caa.eei.Cgt(), party.CanRequestParty(first));
                yield return Await(party.RequestFriendParty(first));
                Check(caa.eei.CgU(), !party.InParty && party.JoinRequested?.status == caa.eei.gs());
                yield return Wait(() => Marked(caa.eei.Ib()) && party.JoinRequested?.status == caa.eei.Ib());
                Check(caa.eei.Cgu(), party.JoinRequested?.status == caa.eei.Ib());
                // Cancels the declined request before sending a fresh one; the other side then
                // waits for a request with a new id.
                yield return Await(party.CancelPartyJoinRequest());
                yield return Await(party.RequestFriendParty(first));
                float started = Time.unscaledTime;
                yield return Wait(() => File.Exists(Path.Combine(Arg(caa.eei.aLF()), caa.eei.BZt() + caa.eei.hz())));
                started = Time.unscaledTime;
                yield return Wait(() => party.InParty && party.IsMember(leader) && party.IsMember(friend), 30f);
                Check(caa.eei.CgV(), party.InParty && party.IsMember(leader) && party.IsMember(friend));
                // The join must complete within 20 seconds of the acceptance marker appearing,
                // even though the wait itself allows up to 30.
                Check(caa.eei.Cgv(), Time.unscaledTime - started < 20f);
            }

            // Each process writes a done marker for its phase, then waits for all three done
            // markers so that no one leaves the party while others are still checking it.
            Mark(phase + caa.eei.CgW());
            yield return Wait(() => Marked(caa.eei.CgO()) && Marked(caa.eei.Cgo()) && Marked(caa.eei.CgP()));
            yield return Await(party.LeaveParty());
            NetworkLaunch.Finish(pass, pass ? caa.eei.CgX() : caa.eei.Cgw());
        }
    }

    public static class PartyLeadership
    {
        public const float MemberGoneSeconds = 60f;
        public const float LeaderGoneSeconds = 10f;

        // Who has slipped away for good: dropped, past the grace, and off this
        // side's room. A connected member is never gone.
        public static bool Gone(PartyService.PartyMember m, float now, float after, bool inRoom)
        {
            // Example: lostAt 100, now 110 and after 10 gives 110 - 100 >= 10, so the member is
            // gone, provided they are not in the room.
            return m.live && !m.connected && now - m.lostAt >= after && !inRoom;
        }

        // The member who now owns the party over this side's copy. Null while the
        // owner still stands, i.e. is not gone after LeaderGoneSeconds.
        public static string Successor(System.Collections.Generic.IReadOnlyList<PartyService.PartyMember> members,
                                       string owner, float now, System.Func<PartyService.PartyMember, bool> inRoom)
        {
            // An owner who is absent from the list does not hold the party, so the code falls
            // through and picks a successor.
            foreach (var m in members)
                if (m.entity == owner && !Gone(m, now, LeaderGoneSeconds, inRoom(m))) return null;

            string pick = null;
            foreach (var m in members)
            {
                if (string.IsNullOrEmpty(m.entity) || m.entity == owner || !m.connected) continue;
                // The lowest entity in ordinal order wins, so every side picks the same successor:
                // with connected members "c" and "a", the result is "a". It is null when no other
                // member is connected.
                if (pick == null || string.CompareOrdinal(m.entity, pick) < 0) pick = m.entity;
            }
            return pick;
        }
    }
}
