/*
 * Stores the host's choice about allowing watchers, and turns a live match's state into a
 * nine-field, pipe-separated listing string and back again. MatchPrivacy keeps a per-process value
 * that, once set, takes precedence over the saved preference. WatchListing.Encode clamps each
 * field into the range that TryParse checks. TryParse rejects a string whose field count, leading
 * marker, names or numbers fall outside those rules. A parsed listing then supplies a title and a
 * one-line status, which ages the remaining time against the caller's current unix time.
 */
using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The host's "allow watching" choice. Session-wide and sticky: outside batch
    /// mode it is saved to the player preferences.
    /// </summary>
    public static class MatchPrivacy
    {
        /// <summary>
        /// Preference key, read with a default of 1, so a fresh install allows watchers.
        /// </summary>
        private const string Key = "Syrinor.AllowWatchers.v1";
        public static bool AllowWatchers
        {
            get
            {
                // Once the setter has run in this process, its value takes precedence over both
                // batch mode and the stored preference.
                if (session.HasValue) return session.Value;
                // With no session value, batch mode reports true. Otherwise a missing key reads as
                // 1, and any non-zero stored value counts as allowed.
                return Application.isBatchMode || PlayerPrefs.GetInt(Key, 1) != 0;
            }
            set
            {
                // Set before the batch-mode return, so the getter reflects the choice even when
                // nothing is saved.
                session = value;
                if (Application.isBatchMode) return;
                PlayerPrefs.SetInt(Key, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
        /// <summary>
        /// Null until the setter first runs; after that the choice holds for the rest of the
        /// process.
        /// </summary>
        private static bool? session;
    }

    /// <summary>
    /// A parsed live-match listing entry with its open seat count.
    /// </summary>
    public sealed class WatchListing
    {
        /// <summary>
        /// Text fields start empty rather than null, so Title can test Length directly.
        /// </summary>
        public string id = string.Empty;
        public string host = string.Empty;
        public string guest = string.Empty;
        public int hostScore;
        public int guestScore;
        public int openSeats;
        /// <summary>
        /// Seconds left at the moment given by stamp, not at the moment of reading.
        /// </summary>
        public float remaining;
        public bool overtime;
        public int watchers;
        /// <summary>The unix timestamp the remaining time was measured from.</summary>
        public long stamp;

        /// <summary>
        /// Used both as the first-field marker and as field 6's value for overtime, where "live" is
        /// the other allowed value.
        /// </summary>
        public const string Key = "match";

        /// <summary>
        /// Field order is marker, host, guest, host score, guest score, remaining seconds, phase,
        /// watchers, unix seconds. For example, remaining 95.6 rounds to 96, NaN or infinity
        /// becomes 0, and 2000 clamps to 1800.
        /// </summary>
        public static string Encode(string host, string guest,
                                     int hostScore, int guestScore, float remaining,
                                     bool overtime, int watchers, long unixSeconds)
            => string.Join("|", Key,
                Name(host), Name(guest),
                Number(hostScore, 0, 999), Number(guestScore, 0, 999),
                ((int)Math.Round(Number(float.IsFinite(remaining) ? remaining : 0f, 0f, 1800f))).ToString(System.Globalization.CultureInfo.InvariantCulture),
                overtime ? Key : "live",
                Number(watchers, 0, Spectating.MaxWatchers), Math.Max(0, unixSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// A name that fails validation is written as an empty field, which TryParse accepts and
        /// Title shows as a placeholder.
        /// </summary>
        private static string Name(string value)
            => PlayerIdentity.Valid(value) ? value : string.Empty;

        private static int Number(int value, int minimum, int maximum)
            => Math.Min(maximum, Math.Max(minimum, value));

        private static float Number(float value, float minimum, float maximum)
            => Math.Min(maximum, Math.Max(minimum, value));

        /// <summary>
        /// Reader for the listing payload.
        /// Malformed entries are refused outright rather than guessed.
        /// </summary>
        public static bool TryParse(string id, string value, int openSeats, out WatchListing listing)
        {
            listing = null;
            // The length cap is checked before splitting, so oversized input is never split.
            if (string.IsNullOrEmpty(value) || value.Length > 120) return false;
            var parts = value.Split('|');
            // Exactly nine fields are required, so any extra '|' inside a field changes the count
            // and fails the parse.
            if (parts.Length != 9 || parts[0] != Key) return false;
            if ((parts[1].Length > 0 && !PlayerIdentity.Valid(parts[1]))
                || (parts[2].Length > 0 && !PlayerIdentity.Valid(parts[2]))) return false;
            // NumberStyles.None rejects signs, whitespace and separators, so "-1" or " 5" fail.
            // The upper bounds match the clamps in Encode, and stamp is limited only by the range
            // of long.
            if (!Number(parts[3], 999, out int hostScore)
                || !Number(parts[4], 999, out int guestScore)
                || !Number(parts[5], 1800, out int remaining)
                || (parts[6] != "live" && parts[6] != Key)
                || !Number(parts[7], Spectating.MaxWatchers, out int watchers)
                || !long.TryParse(parts[8], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long stamp)) return false;
            // openSeats comes from the caller rather than the payload, and is floored at zero.
            listing = new WatchListing
            {
                id = id ?? string.Empty,
                host = parts[1],
                guest = parts[2],
                hostScore = hostScore,
                guestScore = guestScore,
                remaining = remaining,
                overtime = parts[6] == Key,
                watchers = watchers,
                stamp = stamp,
                openSeats = Math.Max(0, openSeats)
            };
            return true;
        }

        /// <summary>
        /// No lower bound is needed because NumberStyles.None cannot produce a negative value. A
        /// number too large for int makes TryParse return false.
        /// </summary>
        private static bool Number(string value, int maximum, out int result)
            => int.TryParse(value, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out result)
               && result <= maximum;

        public string Title => (host.Length > 0 ? host : "Subject")
                               + " vs. "
                               + (guest.Length > 0 ? guest : "Opponent");

        /// <summary>
        /// True when no seats are open. A negative argument was already raised to zero in TryParse.
        /// </summary>
        public bool Full => openSeats <= 0;

        public string Describe(long nowUnix)
        {
            string score = hostScore + " — " + guestScore;
            string time;
            if (overtime) time = "Overtime";
            else
            {
                // Elapsed time is clamped to 0–1800 s, so a clock behind stamp cannot add time.
                // For example, remaining 300, stamp 1000 and now 1130 leave 170 s, and the ceiling
                // of 170/60 gives "about 3 min left".
                double seconds = remaining - Math.Max(0L, Math.Min(1800L, nowUnix - stamp));
                time = seconds <= 0 ? "Wrapping up"
                    : seconds < 60 ? "less than a minute left"
                    : "about " + ((int)Math.Ceiling(seconds / 60)).ToString() + " min left";
            }
            // The watcher count is appended only when positive.
            string watching = watchers > 0
                ? " · " + watchers + " watching"
                : string.Empty;
            return score + " · " + time + watching;
        }
    }
}
