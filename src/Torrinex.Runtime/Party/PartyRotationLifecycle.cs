using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrinex
{
    // Start, finish, and next-round transitions. Every state change
    // bumps the revision.
    public sealed partial class PartyRotation
    {
        public const int StartCountdownSeconds = 10, JoiningTimeoutSeconds = 120;
        public long countdownAt, startingAt, advanceAt; public bool autoAdvance;
        public bool Running => phase == Starting || phase == Playing;
        public bool CanBeginRound(IEnumerable<string> eligible) // both teams seated (bots fill the rest), every seat present
        {
            var available = eligible?.ToHashSet(StringComparer.Ordinal);
            // With bots, one team seated is enough. A null eligible list skips the presence check.
            return phase == Open && playing.Length > 0 && (bots > 0 || seatNumbers.Any(seat => (seat & 1) == 0) && seatNumbers.Any(seat => (seat & 1) == 1)) &&
                playing.All(id => Participating(id) && !sidelined.Contains(id) && (available is null || available.Contains(id)));
        }
        public bool BeginRound(IEnumerable<string> eligible = null) // starts the joining window
        {
            if (!CanBeginRound(eligible)) return false;
            // The previous host is kept if still seated; otherwise the first seat hosts.
            host = playing.Contains(host) ? host : playing[0];
            session = Guid.NewGuid().ToString("N");
            phase = Starting; room = notice = ""; winner = -1;
            // Valid rejects a countdown outside Open, so it is cleared here.
            countdownAt = advanceAt = 0; startingAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            sidelined = Array.Empty<string>(); revision++;
            return true;
        }
        public bool FinishRound(IReadOnlyDictionary<string, int> scores, int winningTeam = -1) // host finish; Playing or Starting
        {
            // Every seated member needs a score; winningTeam is -1, 0 or 1.
            if (!Running || scores is null || playing.Any(id => !scores.ContainsKey(id)) ||
                winningTeam is < -1 or > 1) return false;
            // Scores are stored in seat order, parallel to playing; extra keys are ignored.
            this.scores = playing.Select(id => scores[id]).ToArray(); winner = winningTeam; phase = Resolving;
            revision++;
            NoticeFor(); return true;
        }
        void NoticeFor()
        {
            if (phase != Resolving) return; // only while resolving
            notice = queued.Length == 0 ? R.Hold : winner < 0 ? R.Next_cta : R.Winner;
        }
        public void OpenNextRound(IEnumerable<string> members = null, IEnumerable<string> eligible = null) // host only, while resolving
        {
            // Scores misaligned with playing make this a no-op.
            if (phase != Resolving || scores.Length != playing.Length) return;
            var present = members is null ? playing.Concat(waiting).ToArray()
                : members.ToArray();
            var availableMembers = (eligible ?? present).ToHashSet(StringComparer.Ordinal);
            // Seats that leave anyway count against the waiters who can come in;
            // the losing team gives up the rest, longest streak first.
            int firstRefill = queued.Count(id => present.Contains(id) && availableMembers.Contains(id));
            var outgoing = Enumerable.Range(0, playing.Length).Where(i => !present.Contains(playing[i]) || !Participating(playing[i]) || !availableMembers.Contains(playing[i])).ToHashSet();
            firstRefill = Math.Max(0, firstRefill - outgoing.Count);
            // With 3 available waiters and 1 seat leaving anyway, the losing team gives up 2
            // seats, longest streak first and lower seat on ties. With no winner, nobody is forced
            // out.
            if (winner >= 0) foreach (var i in Enumerable.Range(0, playing.Length).Where(i => !outgoing.Contains(i) && (seatNumbers[i] & 1) != winner).OrderByDescending(i => streaks[i]).ThenBy(i => seatNumbers[i]).Take(firstRefill)) outgoing.Add(i);
            // Incremented before removal; members seated later by Reconcile start at 0.
            for (int i = 0; i < streaks.Length; i++) streaks[i]++;
            // Ids are captured before removal shifts indices, and removal runs from the highest
            // index down.
            string[] returning = outgoing.OrderBy(i => i).Select(i => playing[i]).ToArray();
            foreach (var i in outgoing.OrderByDescending(i => i)) RemoveAt(i, false);
            // Returning members go to the queue tail in seat order, and only if still present and
            // volunteering.
            queued = queued.Where(id => !returning.Contains(id)).Concat(returning.Where(id => Participating(id) && present.Contains(id))).ToArray();
            scores = Array.Empty<int>(); round++;
            phase = Open; room = session = notice = ""; countdownAt = advanceAt = startingAt = 0; sidelined = Array.Empty<string>(); revision++;
            // Reconcile fills the freed seats from the queue front, so earlier waiters get in
            // first.
            Reconcile(present, availableMembers);
        }

        // Host loss ends the round server-side. The party itself stays - round,
        // roster, revision.
        public bool EndForHostLoss() => EndInterruptedRound(R.Host_left);
        public bool EndInterruptedRound(string reason)
        {
            if (!Running) return false;
            // Keep the failed round's session id so late results can be rejected.
            var failedSession = session;
            // CancelRound clears the session, so it is restored afterwards. Roster and round are
            // untouched.
            CancelRound(reason); session = failedSession; host = relayRegion = ""; winner = -1; scores = Array.Empty<int>(); return true;
        }

        public void CancelRound(string reason)
        {
            // Roster, streaks and sidelined are left as they are.
            phase = Open; room = session = ""; countdownAt = advanceAt = startingAt = 0; autoAdvance = false;
            notice = reason; revision++;
        }
    }
}
