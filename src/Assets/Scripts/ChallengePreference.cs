using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Torrinex
{
    /// Two pieces of a preference, both per machine: the opt-out switch
    /// {0,1} (default 1 — off), and the Unix second the invitation is muted
    /// until, stored as a string ("0" when not). "Not today" mutes through
    /// local midnight. `Store` is false in batch mode.
    public static class ChallengePreference
    {
        const string OffKey = "Syrinor.ChallengesOff.v1";
        const string MuteKey = "Syrinor.ChallengesMutedUntil.v1";
        const string ShownKey = "Syrinor.ChallengesShown.v1";

        /// <summary>
        /// Both values are cached on first read; later PlayerPrefs changes made elsewhere are not
        /// seen.
        /// </summary>
        static bool? off;
        static long? mutedUntil;

        static bool Store { get { return !Application.isBatchMode; } }

        // The switch: off turns community challenges down until they are
        // turned back on; off is the default.
        public static bool Off
        {
            get
            {
                if (off.HasValue) return off.Value;
                // With no store the switch reads as off, and the stored default of 1 is off too.
                bool value = !Store || PlayerPrefs.GetInt(OffKey, 1) != 0;
                off = value;
                return value;
            }
            set
            {
                off = value;
                if (!Store) return;
                PlayerPrefs.SetInt(OffKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        // The calendar date the feature is turned down through, as the Unix
        // second it ends: normally end of today (tomorrow midnight, local).
        public static long MutedUntil
        {
            get
            {
                if (mutedUntil.HasValue) return mutedUntil.Value;
                long value = 0L;
                if (Store)
                {
                    string raw = PlayerPrefs.GetString(MuteKey, "0");
                    long parsed;
                    // An unparsable stored value reads as 0, which means not muted.
                    if (long.TryParse(raw, out parsed)) value = parsed;
                }
                mutedUntil = value;
                return value;
            }
            set
            {
                mutedUntil = value;
                if (!Store) return;
                PlayerPrefs.SetString(MuteKey, value.ToString(CultureInfo.InvariantCulture));
                PlayerPrefs.Save();
            }
        }

        // The clock: Unix seconds, UTC.
        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// Pure: is invitations muted at `nowUnix` — the switch off, or still
        /// before the time turned down through?
        public static bool Muted(long nowUnix)
        {
            // Either reason mutes. Label reports Off ahead of the mute.
            return Off || nowUnix < MutedUntil;
        }

        /// Not today: muted through the next local midnight.
        public static void MuteToday()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            // At 15:00 local, this mutes until the following 00:00 at the same UTC offset.
            MutedUntil = new DateTimeOffset(now.Date.AddDays(1.0), now.Offset).ToUnixTimeSeconds();
        }

        public static string Label(long nowUnix)
        {
            if (Off) return "Challenges off";
            return nowUnix < MutedUntil ? "Not today" : "Challenges on";
        }

        public static void Toggle(long nowUnix)
        {
            // Turning back on clears both the switch and the mute, so both "Not today" and off
            // lead to on.
            if (Muted(nowUnix)) { Off = false; MutedUntil = 0L; }
            else Off = true;
        }

        public static void LoadShown(List<double> into)
        {
            into.Clear();
            if (!Store) return;
            string raw = PlayerPrefs.GetString(ShownKey, "");
            // An empty store splits into one empty part that fails to parse, which gives an empty
            // list. Unparsable parts are skipped.
            foreach (string part in raw.Split(','))
            {
                double value;
                if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    into.Add(value);
            }
        }

        public static void SaveShown(List<double> shown)
        {
            if (!Store) return;
            // Invariant culture keeps the decimal point from clashing with the comma separator. Up
            // to three decimals are kept.
            var parts = shown.ConvertAll(t => t.ToString("0.###", CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(ShownKey, string.Join(",", parts));
            PlayerPrefs.Save();
        }
    }
}
