/*
 * Runs a six-second victory spotlight that follows a match: a window naming the winning team and
 * participating seats is checked against an epoch and the clock, then started once and held until
 * Clear. From the window, the code derives a bitmask of winning seats, places each seat on one of
 * two stage rows and aims a camera at the winners. Winners can trigger emote cues, which are
 * stored one per seat in the spotlight or queued per seat in VictoryCueBuffer.
 * VictoryPresentationClock supplies the time: live server time while listening, or time
 * extrapolated from the last server sample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed class VictorySpotlight
    {
        public const double Seconds = 6;
        public const float FieldOfView = 45;
        public const float StageX = 8;
        public struct Window { public uint epoch; public int winner, participants; public double startedAt; }
        public struct Cue { public int actor, emote; public double startedAt; }
        public Window Current { get; private set; }
        public bool Started { get; private set; }
        /// <summary>
        /// One slot per seat, indexed by the cue's actor; a new accepted cue replaces the old one.
        /// </summary>
        readonly Cue?[] cues = new Cue?[6];
        public int Winners => WinnerMask(Current.winner, Current.participants);
        public static int WinnerMask(int winner, int participants)
        {
            // Only teams 0 and 1 can win; any other value gives an empty mask, which CanRetain and
            // CanRetainCue then reject.
            if (winner < 0 || winner > 1) return 0;
            int result = 0;
            for (int seat = 0; seat < 6; ++seat)
                if (Teams.TeamOf(seat) == winner && Teams.Occupied(participants, seat))
                    result |= Teams.Bit(seat);
            return result;
        }
        public static bool CanRetain(Window window, uint epoch, double now, int seats)
        {
            // Bit mask of allowed seats, e.g. seats 6 gives 63; participants with bits above it
            // fail.
            int all = (1 << seats) - 1;
            // The start may lie up to 6 s ahead of now and at most 30 s (five windows) behind, so
            // a slightly early or recently ended window is still kept.
            return Teams.ValidCount(seats) && window.epoch == epoch && window.winner >= 0 && window.winner < 2
                && window.participants > 0 && (window.participants & ~all) == 0 &&
                WinnerMask(window.winner, window.participants) != 0 && !double.IsNaN(window.startedAt) && !double.IsInfinity(window.startedAt) &&
                !double.IsNaN(now) && !double.IsInfinity(now) && window.startedAt <= now + Seconds && now - window.startedAt < Seconds * 5;
        }
        public static bool Valid(Window window, uint epoch, double now, int seats)
        {
            // Starting also requires that the window has already begun by now.
            return CanRetain(window, epoch, now, seats) && window.startedAt <= now;
        }
        public bool Begin(Window window, uint epoch, double now, int seats)
        {
            // Once a window has started, later ones are ignored until Clear resets it.
            if (Started || !Valid(window, epoch, now, seats)) return false;
            Current = window; Started = true; return true;
        }
        public bool Active(double now) => Started && now >= Current.startedAt && now < Current.startedAt + Seconds;
        public float Remaining(double now) => Active(now) ? (float)Math.Max(0, Current.startedAt + Seconds - now) : 0;
        public bool Winner(int seat) => Started && Teams.Occupied(Winners, seat);
        public Vector3 Anchor(int seat, Vector3 origin)
        {
            bool win = Winner(seat);
            // Winners form one row; the remaining participants, with winner bits removed, form the
            // other.
            int team = win ? Winners : Current.participants & ~Winners;
            int count = Teams.Count(team, 6);
            int position = 0;
            // The seat's position is the number of occupied seats below it in the same row.
            for (int other = 0; other < seat; ++other) if (Teams.Occupied(team, other)) position++;
            // The row is centred on StageX: with three seats, positions 0, 1, 2 give x of 4.8, 8
            // and 11.2; winners stand at z 4 and the rest at z -14.
            return origin + new Vector3(StageX + (position - (count - 1) * .5f) * 3.2f, .15f, win ? 4 : -14);
        }
        public void CameraPose(Vector3 origin, out Vector3 position, out Quaternion rotation)
        {
            int count = Teams.Count(Winners, 6);
            // Each extra winner adds 1.7: three winners give 8.2, placing the camera at z -4.2,
            // 1.65 above the winners' row it looks at.
            float distance = 4.8f + Mathf.Max(0, count - 1) * 1.7f;
            Vector3 subject = origin + new Vector3(StageX, 1.05f, 4);
            position = origin + new Vector3(StageX, 2.7f, 4 - distance);
            rotation = Quaternion.LookRotation(subject - position);
        }
        public static bool CanRetainCue(Window window, int actor, int emote, double at, double now)
        {
            // A cue must come from a winning seat, use emote 0 to 2 and start inside the window,
            // and the window must not have ended by now.
            return Teams.Occupied(WinnerMask(window.winner, window.participants), actor) && emote >= 0 && emote < 3 &&
                   !double.IsNaN(at) && !double.IsInfinity(at) && !double.IsNaN(now) && !double.IsInfinity(now) &&
                   at >= window.startedAt && at < window.startedAt + Seconds && at <= now + Seconds && now < window.startedAt + Seconds;
        }
        public static bool CanCue(Window window, int actor, int emote, double at, double now)
        {
            return CanRetainCue(window, actor, emote, at, now) && at <= now;
        }
        public bool AcceptCue(Cue cue, double now)
        {
            if (!Started || !CanCue(Current, cue.actor, cue.emote, cue.startedAt, now)) return false;
            Cue? previous = cues[cue.actor];
            // Rejects a cue less than 0.15 s after the stored one, including any cue that starts
            // earlier than it.
            if (previous.HasValue && cue.startedAt - previous.Value.startedAt < .15) return false;
            cues[cue.actor] = cue; return true;
        }
        public bool TryCue(int seat, double now, out Cue cue, out float elapsed)
        {
            cue = default; elapsed = 0;
            if (!Active(now) || !Teams.ValidSeat(seat) || !cues[seat].HasValue) return false;
            cue = cues[seat].Value; elapsed = (float)(now - cue.startedAt);
            // The cue plays only from its start until the emote's length given by
            // VictoryEmotes.Duration.
            return elapsed >= 0 && elapsed < VictoryEmotes.Duration(cue.emote);
        }
        public void Clear()
        {
            Started = false;
            Current = default;
            Array.Clear(cues, 0, cues.Length);
        }
    }
    sealed class VictoryPresentationClock
    {
        bool sampled;
        double serverAt, localAt;
        public double Read(bool listening, double serverNow, double localNow)
        {
            if (listening)
            {
                sampled = true;
                serverAt = serverNow;
                localAt = localNow;
                return serverNow;
            }
            // Before any server sample, local time is used unchanged.
            if (!sampled) return localNow;
            // Advances from the last sample by local time passed: serverAt 100, localAt 50,
            // localNow 52.5 gives 102.5; a local clock that went backwards gives 100.
            return serverAt + Math.Max(0, localNow - localAt);
        }
        public void Clear()
        {
            sampled = false;
            serverAt = localAt = 0;
        }
    }
    sealed class VictoryCueBuffer
    {
        readonly List<VictorySpotlight.Cue>[] actors = new List<VictorySpotlight.Cue>[6];
        public bool Retain(VictorySpotlight.Window window, VictorySpotlight.Cue cue, double now)
        {
            if (!Teams.ValidSeat(cue.actor) ||
                !VictorySpotlight.CanRetainCue(window, cue.actor, cue.emote, cue.startedAt, now)) return false;
            var list = actors[cue.actor] ?? (actors[cue.actor] = new List<VictorySpotlight.Cue>());
            // Each seat holds at most 41 cues, and each must start at least 0.15 s after the last
            // one added, so cues have to arrive in time order.
            if (list.Count >= 41 || list.Count > 0 && cue.startedAt - list[list.Count - 1].startedAt < .15) return false;
            list.Add(cue); return true;
        }
        public bool TryCue(int actor, double now, out VictorySpotlight.Cue cue)
        {
            cue = default;
            if (!Teams.ValidSeat(actor) || actors[actor] == null) return false;
            var list = actors[actor];
            // Scans from newest to oldest and returns the latest cue that has already started.
            for (int i = list.Count - 1; i >= 0; --i)
                if (list[i].startedAt <= now) { cue = list[i]; return true; }
            return false;
        }
        /// <summary>
        /// Empties the lists but keeps them for reuse.
        /// </summary>
        public void Clear() { foreach (var list in actors) list?.Clear(); }
    }
}
