/*
 * Handles membership, volunteering and seating on the party roster. Members enter through Create
 * or Reconcile as waiters holding a fresh token. SetWaitingChoice with that token makes them
 * volunteers and appends them to the queue. Reconcile then moves queued, available members into
 * the lowest free physical seats, and each one's waiting token becomes its seat token. RemoveAt is
 * the shared way out of a seat and keeps playing, selectionTokens, streaks and seatNumbers aligned
 * by index. Seat changes mostly run only while Open, and every accepted change bumps revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrinex
{
    // Identity, choice, and seat operations for the party.
    public sealed partial class PartyRotation
    {
        // Builds a roster where every member waits with a fresh choice token.
        public static PartyRotation Create(IEnumerable<string> members, int size,
            System.Random random)
        {
            // Empty ids and ordinal duplicates are dropped and at most Capacity (12) are kept, in
            // input order; nobody is made a volunteer here, so no one queues until
            // SetWaitingChoice is called.
            var ids = members.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).Take(Capacity).ToArray();
            // The size is clamped to 1..3, so 0 becomes 1 and 5 becomes 3; each waiter gets its
            // own token at the same index.
            return new PartyRotation { teamSize = Math.Max(1, Math.Min(3, size)), waiting = ids, waitingTokens = ids.Select(_ => CardId()).ToArray() };
        }
        public bool SetWaitingChoice(string member, string token)
        {
            if (!waiting.Contains(member)) return false;
            // Passing the member's own waiting token means volunteer; an empty or any other token
            // means withdraw.
            var volunteer = !string.IsNullOrEmpty(token) && token == WaitingToken(member);
            bool participating = Participating(member);
            if (volunteer == participating) return false; // real idempotence
            // Withdrawing leaves the queue; volunteering again joins at its end.
            volunteers = volunteer ? volunteers.Append(member).ToArray()
                : volunteers.Where(id => id != member).ToArray();
            queued = volunteer ? queued.Append(member).ToArray()
                : queued.Where(id => id != member).ToArray();
            // NoticeFor only rewrites the notice while resolving, where the new queue length picks
            // the message.
            NoticeFor(); revision++; return true;
        }
        public bool RevokeSelection(string member, string token)
        {
            // Only seated members can be revoked; waiters use SetWaitingChoice.
            int seat = Seat(member); if (seat < 0) return false;
            // A sidelined member can never re-volunteer here; the matching seat token
            // re-volunteers, anything else withdraws.
            var volunteer = !sidelined.Contains(member) && token == SelectionToken(member); bool participating = Participating(member);
            if (volunteer == participating) return false;
            volunteers = volunteer ? volunteers.Append(member).ToArray() : volunteers.Where(id => id != member).ToArray();
            // Before play the seat is freed at once; once Playing or Resolving the member keeps
            // the seat as a non-participant, which OpenNextRound treats as an outgoing seat.
            if (!volunteer && phase is Open or Starting)
            {
                if (phase == Starting) CancelRound(R.Spec_default);
                RemoveAt(seat, false); countdownAt = 0;
            }
            revision++; return true;
        }
        void RemoveAt(int index, bool head) // parallel seat arrays move together
        {
            // The seat's id and token go to the end of waiting, so the token stays unique and
            // follows the member if seated again.
            var removedId = playing[index]; var removedToken = selectionTokens[index];
            waiting = waiting.Append(removedId).ToArray(); waitingTokens = waitingTokens.Append(removedToken).ToArray();
            // Only participating members re-enter the queue; head puts them first, otherwise last.
            if (Participating(removedId)) queued = head ? new[] { removedId }.Concat(queued).ToArray() : queued.Append(removedId).ToArray();
            playing = playing.Where((_, i) => i != index).ToArray();
            streaks = streaks.Where((_, i) => i != index).ToArray(); seatNumbers = seatNumbers.Where((_, i) => i != index).ToArray();
            selectionTokens = selectionTokens.Where((_, i) => i != index).ToArray();
            // Leaving a seat also ends any sidelining, since Valid allows sidelined ids only among
            // seated members.
            sidelined = sidelined.Where(value => value != removedId).ToArray();
        }
        // A mid-round force keeps the seat and marks the member sidelined.
        public bool ForceWatch(string member)
        {
            int seat = Seat(member); if (seat < 0 || sidelined.Contains(member)) return false;
            volunteers = volunteers.Where(id => id != member).ToArray();
            selectionTokens[seat] = CardId(); // old socket could otherwise reuse its held token
            // In Playing or Resolving the seat is kept for the current round and only flagged; in
            // Open or Starting it is freed immediately.
            if (phase is not (Open or Starting))
                sidelined = sidelined.Append(member).ToArray();
            else
            {
                if (phase == Starting) CancelRound(R.Sidelined);
                RemoveAt(seat, false); countdownAt = 0;
            }
            revision++; return true;
        }
        // Server-side only: the round's game scene has loaded.
        public void MarkPlaying()
        {
            // Calls in any other phase are ignored, so a repeated call does not bump revision.
            if (phase != Starting) return;
            phase = Playing; revision++;
        }
        // Syncs the roster with the current member list.
        // Returns true when the roster changed.
        public bool Reconcile(IEnumerable<string> members, IEnumerable<string> eligible = null)
        {
            var ids = members.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).Take(Capacity).ToArray();
            // Newline-joined snapshots let the change check compare order as well as membership.
            var before = string.Join("\n", playing.Concat(waiting).Concat(queued));
            var playingBefore = string.Join("\n", playing);
            // Without an eligible list every current member counts as available.
            var available = (eligible ?? ids).ToHashSet(StringComparer.Ordinal);
            // Prune back-to-front so the remaining indices stay valid.
            if (phase == Open) for (int i = playing.Length - 1; i >= 0; i--)
                if (!ids.Contains(playing[i]) || !Participating(playing[i]) || !available.Contains(playing[i])) RemoveAt(i, ids.Contains(playing[i]) && Participating(playing[i]));

            // Surviving waiters keep their tokens; each new member gets a fresh one.
            var newWaiting = waiting.Select((id, i) => (id, tok: waitingTokens[i])).Where(value => ids.Contains(value.Item1)).ToList();
            // New members are appended in input order only while seats plus waiters stay below
            // Capacity.
            foreach (var id in ids)
                if (!playing.Contains(id) && !newWaiting.Any(value => value.Item1 == id) && newWaiting.Count + playing.Length < Capacity) newWaiting.Add((id, CardId()));
            waiting = newWaiting.Select(value => value.Item1).ToArray();
            waitingTokens = newWaiting.Select(value => value.Item2).ToArray();
            // Volunteers who left the party are forgotten, so a returning member starts as a
            // non-volunteer.
            volunteers = volunteers.Where(id => ids.Contains(id) && (playing.Contains(id) || waiting.Contains(id))).ToArray();
            queued = queued.Where(id => waiting.Contains(id) && Participating(id)).ToArray();
            // Admit queued members into the lowest free seats.
            if (phase == Open) while (playing.Length < teamSize * 2 && queued.Any(available.Contains))
            {
                // The first available queued member takes the lowest free physical seat.
                var id = queued.First(available.Contains); int at = Array.IndexOf(waiting, id);
                int physical = Enumerable.Range(0, teamSize * 2).First(seat => !seatNumbers.Contains(seat));
                // Inserting at the count of smaller seat numbers keeps all four seat arrays sorted
                // by seat: with seats [0,2] and teamSize 2, physical is 1, count is 1, and
                // seatNumbers becomes [0,1,2].
                int count = seatNumbers.Count(seat => seat < physical);
                playing = playing.Take(count).Append(id).Concat(playing.Skip(count)).ToArray();
                // The waiting token becomes the seat token, so the set of tokens does not change.
                selectionTokens = selectionTokens.Take(count).Append(waitingTokens[at]).Concat(selectionTokens.Skip(count)).ToArray();
                streaks = streaks.Take(count).Append(0).Concat(streaks.Skip(count)).ToArray();
                seatNumbers = seatNumbers.Take(count).Append(physical).Concat(seatNumbers.Skip(count)).ToArray();
                waiting = waiting.Where((_, i) => i != at).ToArray(); waitingTokens = waitingTokens.Where((_, i) => i != at).ToArray(); queued = queued.Where(value => value != id).ToArray();
            }
            bool changed = before != string.Join("\n", playing.Concat(waiting).Concat(queued));
            if (changed)
            {
                // countdownAt is cleared only when the seated lineup itself changed, not for
                // waiting-list edits.
                if (phase == Open && playingBefore != string.Join("\n", playing)) countdownAt = 0;
                NoticeFor(); revision++;
            }
            return changed;
        }
        /// <summary>
        /// The target team needs a free seat of its parity, i*2+team for i below teamSize; a member
        /// already on that team is refused.
        /// </summary>
        public bool CanMoveToTeam(string member, int team) // lets the client enable only a legal action
            => phase == Open && team is 0 or 1 && Seat(member) >= 0 && Participating(member) && (CourtSeat(member) & 1) != team &&
                Enumerable.Range(0, teamSize).Any(i => !seatNumbers.Contains(i * 2 + team));
        public bool MoveToTeam(string member, int team)
        {
            if (!CanMoveToTeam(member, team)) return false;
            int source = Seat(member);
            // Example: teamSize 3, seats [0,1,3], the member at seat 0 moving to team 1 takes seat
            // 5.
            seatNumbers[source] = Enumerable.Range(0, teamSize).Select(i => i * 2 + team).First(seat => !seatNumbers.Contains(seat));
            // All seat arrays are then re-sorted by seat number; with [5,1,3] the order is
            // [1,2,0].
            int[] order = Enumerable.Range(0, playing.Length).OrderBy(i => seatNumbers[i]).ToArray();
            playing = order.Select(i => playing[i]).ToArray();
            selectionTokens = order.Select(i => selectionTokens[i]).ToArray();
            // The streak is reset through the old index before the reorder moves it.
            streaks[source] = 0;
            streaks = order.Select(i => streaks[i]).ToArray();
            seatNumbers = order.Select(i => seatNumbers[i]).ToArray();
            countdownAt = 0; revision++; return true;
        }
        public bool TeamChoiceHandled(string member, string request)
        {
            // Handled means the request starts with the member's current choice token and a colon,
            // and its text from position 35 onward is already recorded in teamChoices.
            return !string.IsNullOrEmpty(request) && request.Length == 51 && request.StartsWith(ChoiceToken(member) + ':', StringComparison.Ordinal) &&
                teamChoices.Contains(request.Substring(35));
        }
        // Keeps only the handled ids whose requests are still present.
        public void PruneTeamChoices(IEnumerable<string> requests)
        {
            // Requests are read the same way as in TeamChoiceHandled; recorded ids that no longer
            // appear in any request are dropped.
            var tokens = requests.Where(value => !string.IsNullOrEmpty(value) && value.Length == 51).Select(value => value.Substring(35)).ToHashSet();
            teamChoices = teamChoices.Where(tokens.Contains).ToArray();
        }
        public bool ApplyTeamChoice(string member, string request)
        {
            if (phase != Open || !Participating(member) || Seat(member) < 0 || string.IsNullOrEmpty(request) ||
                request.Length != 51 || TeamChoiceHandled(member, request)) return false;
            var parts = request.Split(':');
            // The request must be three colon-separated parts: the member's seat token, a verb,
            // and a 16-digit hexadecimal id.
            if (parts.Length != 3 || parts[0] != SelectionToken(member) || parts[1] is not ("move" or "swap") ||
                parts[2].Length != 16 || !parts[2].All(Uri.IsHexDigit)) return false;
            // Recorded ids are capped at Capacity; past that, requests are refused until
            // PruneTeamChoices removes some.
            if (teamChoices.Length >= Capacity) return false;
            teamChoices = teamChoices.Append(parts[2]).ToArray();
            MoveToTeam(member, parts[1] == "move" ? 0 : 1);
            revision++; return true;
        }
        // Two seated members may swap, or a seated member with a queued waiter.
        public bool CanSwap(string first, string second)
        {
            return phase == Open && first != second && Participating(first) && Participating(second) &&
                (Seat(first) >= 0 && Seat(second) >= 0 || Seat(first) >= 0 && queued.Contains(second) || Seat(second) >= 0 && queued.Contains(first));
        }
        public bool Swap(string first, string second)
        {
            if (!CanSwap(first, second)) return false;
            int firstSeat = Seat(first); int secondSeat = Seat(second);
            // Two seated members trade ids and tokens while seatNumbers stay put, so each takes
            // the other's physical seat and team.
            if (firstSeat >= 0 && secondSeat >= 0) { (playing[firstSeat], playing[secondSeat]) = (playing[secondSeat], playing[firstSeat]); (selectionTokens[firstSeat], selectionTokens[secondSeat]) = (selectionTokens[secondSeat], selectionTokens[firstSeat]); streaks[firstSeat] = streaks[secondSeat] = 0; }
            else
            {
                int seat = firstSeat >= 0 ? firstSeat : secondSeat; var incoming = firstSeat >= 0 ? second : first;
                var outgoing = playing[seat]; int at = Array.IndexOf(waiting, incoming); var token = selectionTokens[seat];
                // The incoming member takes the seat with its own waiting token, and the outgoing
                // member takes the freed waiting slot with the seat token, keeping tokens unique;
                // the outgoing member goes to the back of the queue.
                selectionTokens[seat] = waitingTokens[at]; waiting[at] = outgoing; waitingTokens[at] = token; queued = queued.Where(id => id != incoming).Append(outgoing).ToArray();
                playing[seat] = incoming; streaks[seat] = 0;
            }
            countdownAt = 0; revision++;
            return true;
        }
        public bool SetSize(int size, IEnumerable<string> eligible = null)
        {
            // Only a different size in 1..3 while Open is accepted.
            if (phase != Open || size is < 1 or > 3 || size == teamSize) return false;
            // Seats beyond the new size go back to the queue's head in descending
            // order; Reconcile, below, refills the open seats.
            for (int i = playing.Length - 1; i >= 0; i--) if (seatNumbers[i] >= size * 2) RemoveAt(i, true);
            // Example for 3 to 2: the seat-5 member is prepended first and the seat-4 member then
            // ahead of it; Reconcile with the current members then fills any lower free seats from
            // the queue.
            teamSize = size; countdownAt = 0; Reconcile(playing.Concat(waiting).ToArray(), eligible); revision++; return true;
        }
    }
}
