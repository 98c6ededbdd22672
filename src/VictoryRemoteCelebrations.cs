/*
 * Keeps imported celebration cues in one list per seat and decides which cue, if any, a seat
 * plays. Retain copies and checks a cue, stores it at once as pending, then awaits the admission
 * service and authorizes it only if nothing changed in the meantime. Sample picks a seat's newest
 * authorized, already-started cue and checks it against the current window. Revoke flags entries
 * by request id, and Clear drops every entry and fails any pending admission.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torrinex
{
    // One bounded history of admitted imported celebration cues per seat.
    // Mismatched cues are revoked so playback falls back to the classic emote.
    internal sealed class VictoryRemoteCelebrations
    {
        readonly List<Entry>[] actors = new List<Entry>[6];
        /// <summary>
        /// Clear bumps this counter so Retain calls still awaiting admission can tell that their
        /// entry was discarded.
        /// </summary>
        int generation;

        public void Clear()
        {
            generation++;
            Array.Clear(actors, 0, actors.Length);
        }
        /// <summary>
        /// A cue qualifies only with a valid permission for this match, owner and window epoch, a
        /// valid seat, and a window and start time that VictorySpotlight still lets it retain.
        /// </summary>
        internal static bool Candidate(VictorySpotlight.Window window, string match,
            string owner, VictoryImportedCue cue, double now) =>
            cue != null && cue.permission?.Valid(true) == true && Teams.ValidSeat(cue.actor) &&
            cue.permission.matchId == match && cue.permission.owner == owner &&
            cue.permission.epoch == window.epoch &&
            VictorySpotlight.CanRetain(window, window.epoch, now, 6) &&
            VictorySpotlight.CanRetainCue(window, cue.actor, 0, cue.startedAt, now);
        public async Task<bool> Retain(VictorySpotlight.Window window, string match, string owner,
            VictoryImportedCue value, int look, ICelebrationAdmission service,
            Func<double> clock, Func<bool> current,
            CancellationToken cancel = default(CancellationToken))
        {
            // Working on a copy keeps later changes to the caller's cue out of the stored history.
            VictoryImportedCue cue = value?.Copy();
            if (!current() || !Candidate(window, match, owner, cue, clock())) return false;
            CelebrationClip clip = CelebrationLibrary.Released(cue.permission.clipId);
            if (clip == null || clip.MotionRevision() != cue.permission.revision) return false;
            List<Entry> history = actors[cue.actor] ?? (actors[cue.actor] = new List<Entry>());
            // Allows at most 41 entries per seat and no repeat of a request id or start time;
            // entries that are never authorized still count.
            if (history.Count >= 41 ||
                history.Exists(e => e.cue.permission.requestId == cue.permission.requestId ||
                    e.cue.startedAt == cue.startedAt)) return false;
            // The entry is added before the await, so overlapping Retain calls see it as a
            // duplicate, and Revoke or Sample can flag it while admission is pending.
            var entry = new Entry { cue = cue, window = window, clip = clip, look = look };
            history.Add(entry);
            int generation = this.generation;
            try
            {
                CelebrationPermission admitted = await service
                    .Resolve(cue.permission.Copy(), cancel);
                // Every check is repeated after the await because the window, clock, clip registry
                // or this object may have changed; the admitted permission must also match the
                // cue's.
                if (cancel.IsCancellationRequested || generation != this.generation || entry.revoked ||
                    !current() || !Candidate(window, match, owner, cue, clock()) ||
                    admitted == null || !admitted.Valid(false) || !admitted.Same(cue.permission) ||
                    CelebrationLibrary.Released(cue.permission.clipId) != clip ||
                    clip.MotionRevision() != cue.permission.revision) return false;
                entry.authorized = true;
                return true;
            }
            catch (Exception) { return false; }
        }
        public bool Sample(VictorySpotlight.Window window, int actor, double now, int look,
            bool ready, double classicAt, out CelebrationClip clip, out float elapsed,
            Func<string, bool> localOwnership = null)
        {
            clip = null; elapsed = 0;
            // Once the span of 6 after the window's start has passed, every seat's history is
            // dropped.
            if (now >= window.startedAt + 6) { Clear(); return false; }
            if (!Teams.ValidSeat(actor) || !VictorySpotlight.CanCue(window, actor, 0, now, now) ||
                actors[actor] == null) return false;
            Entry selected = null;
            foreach (Entry e in actors[actor])
            {
                // Revocation here is sticky: an entry seen while not ready, or under another look,
                // stays revoked on later calls.
                if (!ready || e.look != look) e.revoked = true;
                if (e.authorized && !(e.cue.startedAt > now) &&
                    (selected == null || e.cue.startedAt > selected.cue.startedAt)) selected = e;
            }
            // A revoked entry can still be the newest pick, and then nothing plays rather than an
            // older cue.
            if (selected == null || selected.revoked) return false;
            // A classic emote started at or after the cue wins: a cue at 10.0 and a classic at
            // 10.5 revokes the cue.
            if (classicAt >= selected.cue.startedAt ||
                (localOwnership != null && !localOwnership(selected.cue.permission.clipId)) ||
                selected.cue.permission.epoch != window.epoch ||
                selected.window.startedAt != window.startedAt ||
                selected.window.winner != window.winner ||
                selected.window.participants != window.participants ||
                CelebrationLibrary.Released(selected.cue.permission.clipId) != selected.clip)
            { selected.revoked = true; return false; }
            elapsed = (float)(now - selected.cue.startedAt);
            CelebrationClip.Frame ignored; float phase;
            if (!selected.clip.TrySample(elapsed, out ignored, out phase))
            { selected.revoked = true; elapsed = 0; return false; }
            clip = selected.clip; return true;
        }

        /// <summary>
        /// Flagged entries stay in the history, where they still count toward the limit and block
        /// repeats.
        /// </summary>
        public void Revoke(int actor, string request)
        {
            if (!Teams.ValidSeat(actor)) return;
            var history = actors[actor];
            if (history != null)
                foreach (Entry entry in history)
                    if (entry.cue.permission.requestId == request) entry.revoked = true;
        }

        sealed class Entry
        {
            public VictoryImportedCue cue;
            public VictorySpotlight.Window window;
            public CelebrationClip clip;
            public int look;
            public bool authorized, revoked;
        }
    }
}
