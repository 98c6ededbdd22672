/*
 * Decides when to raise a single challenge notice for an open room. ChallengeLimits.Parse turns a
 * JSON string into range-checked limits, and ChallengeFeed.Update applies them on each call. It
 * drops a stale or orphaned notice, trims the one-hour history in Shown, then walks the open rooms
 * and creates at most one new Open notice. Times are plain seconds supplied by the caller, so
 * Shown, shownAt and the name cooldowns must all come from the same clock.
 */
using System;
using System.Collections.Generic;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    public sealed class ChallengeNotice
    {
        public string id, name;
        public double shownAt;
        public ChallengeState state;

        /// <summary>
        /// Combines id and state, so an Open and a Taken notice for the same room give different
        /// keys.
        /// </summary>
        public string Key { get { return id + "/" + state; } }
    }

    // Server-managed broadcast limits. Missing fields retain the code defaults.
    [Serializable]
    public sealed class ChallengeLimits
    {
        public const string TitleDataKey = "CommunityChallenges";
        public bool enabled = true;
        public int maxActivePlayers = 100;
        public float minGapMinutes = 5f;
        public int maxPerHour = 4;
        public float nameCooldownSeconds = 90f;

        /// <summary>
        /// Starts from the defaults and copies over only values that fall inside their ranges.
        /// Blank text, text over 2000 characters and unparseable JSON all return the defaults
        /// unchanged. For example, maxPerHour 120 is rejected and 4 stays, and a NaN minGapMinutes
        /// fails float.IsFinite. The enabled flag is copied whenever parsing succeeds.
        /// </summary>
        public static ChallengeLimits Parse(string json)
        {
            var limits = new ChallengeLimits();
            if (string.IsNullOrWhiteSpace(json) || json.Length > 2000) return limits;
            ChallengeLimits parsed;
            try { parsed = JsonUtility.FromJson<ChallengeLimits>(json); }
            catch (Exception) { return limits; }
            if (parsed == null) return limits;
            limits.enabled = parsed.enabled;
            if (parsed.maxActivePlayers >= 2 && parsed.maxActivePlayers <= 100000)
                limits.maxActivePlayers = parsed.maxActivePlayers;
            if (float.IsFinite(parsed.minGapMinutes) && parsed.minGapMinutes >= 0f && parsed.minGapMinutes <= 1440f)
                limits.minGapMinutes = parsed.minGapMinutes;
            if (parsed.maxPerHour >= 0 && parsed.maxPerHour <= 60)
                limits.maxPerHour = parsed.maxPerHour;
            if (float.IsFinite(parsed.nameCooldownSeconds) && parsed.nameCooldownSeconds >= 0f && parsed.nameCooldownSeconds <= 86400f)
                limits.nameCooldownSeconds = parsed.nameCooldownSeconds;
            return limits;
        }
    }

    // The pure decisions behind the notice.
    public sealed class ChallengeFeed
    {
        /// <summary>
        /// The hard age limit of a notice, in the caller's seconds. Update clears a notice once it
        /// is older than this, and Expire clears it at exactly this age.
        /// </summary>
        public const double NoticeLifetime = 45.0;

        /// <summary>
        /// Times of shown notices, oldest first because each one is appended with the current time.
        /// Update keeps only the last hour and reads the final entry as the most recent.
        /// </summary>
        public readonly List<double> Shown = new List<double>();

        public ChallengeLimits Limits = new ChallengeLimits();
        ChallengeNotice current;
        /// <summary>
        /// Room ids that passed the gap and cap checks. An id is added before the name cooldown
        /// check, so a room skipped for its name's cooldown is never offered again.
        /// </summary>
        readonly HashSet<string> announced = new HashSet<string>();
        /// <summary>
        /// Maps each room name to the time its last notice was shown. This drives the per-name
        /// cooldown.
        /// </summary>
        readonly Dictionary<string, double> lastByName = new Dictionary<string, double>();
        bool suppressed;
        /// <summary>
        /// The reason the last Update showed nothing. It is reset to empty when a notice is
        /// created.
        /// </summary>
        string lastSkip = "";

        public struct Room
        {
            public string id, name, hostId;
        }

        public ChallengeNotice Current { get { return current; } private set { current = value; } }
        public bool Suppressed { get { return suppressed; } private set { suppressed = value; } }
        public string LastSkip { get { return lastSkip; } private set { lastSkip = value; } }

        /// Feed contents one at a time through the rules.
        public bool Update(double now, IReadOnlyList<Room> open, int activePlayers, bool capped,
            string self, bool eligible)
        {
            // Computed before any early return, so Suppressed reflects this call even when nothing
            // is shown. The capped flag means the caller's player count may be incomplete.
            Suppressed = !Limits.enabled || activePlayers >= Limits.maxActivePlayers || capped;
            if (Current != null)
            {
                // A notice for something no longer open is an invitation to a
                // different room. One that outlives its time is yesterday's.
                bool still = false;
                foreach (var o in open) if (o.id == Current.id) still = true;
                // Only Open notices are dropped when their room is gone from the list. A Taken
                // notice stays until it is older than NoticeLifetime.
                if ((Current.state == ChallengeState.Open && !still)
                    || now - Current.shownAt > NoticeLifetime) Current = null;
            }
            // Keeps one hour (3600 seconds) of history, which is the window maxPerHour counts
            // against.
            Shown.RemoveAll(t => now - t > 3600.0);
            if (!eligible) { LastSkip = "not at the courtyard"; return false; }
            if (Suppressed) { LastSkip = "suppressed"; return false; }
            if (Current != null) { LastSkip = "a notice is showing"; return false; }
            foreach (var o in open)
            {
                if (string.IsNullOrEmpty(o.id) || !PlayerIdentity.Valid(o.name)) continue;
                if (self != null && o.hostId == self) continue;     // never ours
                if (announced.Contains(o.id)) continue;             // once per wizard
                // The gap and the cap end the whole pass, not just this room. With minGapMinutes 5
                // the gap is 300 seconds. If the last notice was at 1000 and now is 1200, only 200
                // seconds have passed, so nothing is shown.
                if (Shown.Count > 0 && now - Shown[Shown.Count - 1] < Limits.minGapMinutes * 60f)
                { LastSkip = "inside the gap between notices"; return false; }
                if (Shown.Count >= Limits.maxPerHour)
                { LastSkip = "the hourly cap"; return false; }
                announced.Add(o.id);
                double last;
                // A name seen within nameCooldownSeconds moves on to the next room. With 90
                // seconds, a name last shown at 500 is skipped until now reaches 590.
                if (lastByName.TryGetValue(o.name, out last) && now - last < Limits.nameCooldownSeconds) continue;
                lastByName[o.name] = now;
                Shown.Add(now);
                Current = new ChallengeNotice
                {
                    id = o.id, name = o.name, shownAt = now, state = ChallengeState.Open,
                };
                LastSkip = "";
                // Returns true only when this call created a new Open notice.
                return true;
            }
            return false;
        }

        /// The prompt lets go after about twelve seconds; this is the hard end.
        public void Expire(double now)
        {
            if (Current != null && now - Current.shownAt >= NoticeLifetime)
                Current = null;
        }

        public void Dismiss() { Current = null; }

        /// <summary>
        /// Replaces any current notice with a Taken one. A null name becomes empty.
        /// </summary>
        public void Taken(string id, string name, double now)
        {
            Current = new ChallengeNotice
            {
                id = id, name = name ?? "", shownAt = now, state = ChallengeState.Taken,
            };
        }

        // Members from the query's own numbers: capacity the owner declared
        // and what remains. Not one call each.
        public static int Members(int maxPlayers, int availableSlots)
        {
            return Math.Max(0, maxPlayers - Math.Max(0, availableSlots));
        }
    }
}
