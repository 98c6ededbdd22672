using System;

namespace Torrinex
{
    // The match's announcement cues: a spoken line at sixty and at thirty
    // seconds, a readout for the last ten, and a single announcement of
    // overtime when the clock enters it. One instance belongs to one clock;
    // Poll returns the line newly reached this frame, or null.
    public sealed class MatchClockCue
    {
        /// <summary>
        /// With previous at 301, a first poll at 300 or less announces the highest threshold it
        /// lands under. For example, a first poll at 45 gives "Sixty".
        /// </summary>
        int previous = 301;
        bool overtime;

        public void Reset() { previous = 301; overtime = false; }

        public string Poll(DuelMatch match) { return Poll(match.Remaining, match.Overtime); }
        // The same check from the remaining seconds and the overtime flag,
        // without a match.
        public string Poll(float remaining, bool inOvertime)
        {
            // Rounding up makes 59.2 s read as 60, so "Sixty" fires as the remaining time first
            // reaches 60 or less.
            int now = (int)Math.Ceiling(remaining);
            // A clock that rises, as in a new round, clears both the threshold tracking and the
            // overtime flag.
            if (now > previous) Reset();
            if (inOvertime && !overtime) {
                overtime = true;
                previous = now;
                return "Overtime";
            }
            if (inOvertime) return null;

            string line = null;
            // One line per poll at most. A jump from 65 to 25 gives only "Thirty". The last-ten
            // readout also announces 0.
            if (now < previous) {
                if (now <= 10) line = now.ToString();
                else if (previous > 30 && now <= 30) line = "Thirty";
                else if (previous > 60 && now <= 60) line = "Sixty";
            }
            previous = now;
            return line;
        }
    }
}
