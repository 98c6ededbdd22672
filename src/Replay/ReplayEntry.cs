using System;
using System.Collections.Generic;

namespace Torrinex
{
    /// <summary>One saved match as the replay library lists it: its file, its sidecar summary (null
    /// until backfilled), the seat the local account played and the opponents' names.</summary>
    public sealed class ReplayEntry
    {
        public string path;
        public MatchReplaySummary summary;
        public bool unreadable;
        public int seat;
        public DateTime fileTime;
        public IEnumerable<string> opponents = Array.Empty<string>();
    }
}
