using System;

namespace Torrinex
{
    /// <summary>What DailyCourt asks the backend for today's opening ("/api/opening/today").</summary>
    [Serializable]
    public sealed class DailyRequest
    {
        public string scheme;
        public int trial;
        public int configurationVersion;
        public string configurationHash;
    }

    /// <summary>Today's opening: the trial, its boards, this player's run and the week so far.</summary>
    [Serializable]
    public sealed class DailyReply
    {
        [Serializable] public sealed class Standing { public string name; public float score; public int rank; public bool you; }
        [Serializable] public sealed class Friend { public string name; public float score; public bool you; }
        [Serializable] public sealed class Mine { public float score; public int rank, attempts; }
        [Serializable] public sealed class Day { public string day; public int trial; public float score; }

        public int trial;
        /// <summary>Today's board; a reply without one is not an answer (DailyCourt rejects it).</summary>
        public Standing[] everyone;
        public Friend[] friends = Array.Empty<Friend>();
        public Mine mine;
        /// <summary>How many players have played today's opening.</summary>
        public int played;
        public Day[] week = Array.Empty<Day>();

        /// <summary>This player has an attempt at today's opening.</summary>
        public bool Played => mine != null && mine.attempts > 0;
        /// <summary>This player's attempt scored.</summary>
        public bool Scored => Played && mine.score > 0;
    }
}
