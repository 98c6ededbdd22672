namespace Torrinex
{
    using System.Collections.Generic;

    /// <summary>
    /// Tracks matches whose stored report may still need a late result, one entry per match id.
    /// </summary>
    public static class LateResultConfirmation
    {
        sealed class Watched
        {
            public string path;
            public int slot;
        }

        static readonly Dictionary<string, Watched> watched =
            new Dictionary<string, Watched>();

        public static int Pending { get { return watched.Count; } }

        public static bool Watching(string matchId)
        {
            return matchId != null && watched.ContainsKey(matchId);
        }

        public static void Watch(string matchId, string path, int slot)
        {
            if (string.IsNullOrEmpty(matchId) || string.IsNullOrEmpty(path))
                return;
            // Watching an id again replaces its path and slot.
            watched[matchId] = new Watched {
                path = path, slot = slot
            };
        }

        public static void Forget(string matchId)
        {
            if (matchId != null)
                watched.Remove(matchId);
        }

        public static bool Settle(string matchId, RankedMatch.State state,
                                  bool won, RankedOutcome outcome)
        {
            // Waiting and None leave the entry watched, so a later call can still settle it.
            if (matchId == null || state == RankedMatch.State.Waiting ||
                state == RankedMatch.State.None ||
                !watched.TryGetValue(matchId, out Watched entry))
                return false;

            // The match is settled for this run whether the file could be
            // rewritten or not; it cannot be settled twice.
            watched.Remove(matchId);
            try {
                bool rewritten = ReplayStream.RewriteReport(entry.path, data => {
                    MatchReport report = data.report;
                    // A report for another match, or one the confirmation rejects, is not
                    // rewritten.
                    if (report.id != matchId ||
                        !MatchResultConfirmation.Apply(
                            report, entry.slot, state, won, outcome)) {
                        return false;
                    }
                    // A forfeit published by the late confirmation must be
                    // reflected in the stored page as well, or the archive
                    // would disagree with its own confirmed report.
                    data.match = (data.match ?? new ReplayMatchInfo()).Copy();
                    // An unconfirmed outcome stores -1 as the forfeit team.
                    data.match.forfeitTeam = report.OutcomeConfirmed
                        ? report.forfeit : -1;
                    return true;
                });
                if (rewritten)
                    UnityEngine.Debug.Log(
                        DeviceDiagnostics.LateConfirmationPrefix + state +
                        DeviceDiagnostics.LateConfirmationSuffix +
                        System.IO.Path.GetFileName(entry.path));
                return rewritten;
            } catch (System.Exception e) {
                // Any other exception propagates, with the entry already removed.
                if (!(e is System.IO.IOException ||
                      e is System.UnauthorizedAccessException ||
                      e is System.IO.InvalidDataException ||
                      e is System.ArgumentException))
                    throw;
                // Unreadable, truncated or read-only: that file is left
                // alone. The match itself is still settled above.
                UnityEngine.Debug.LogWarning(
                    DeviceDiagnostics.LateConfirmationRewriteFailed + e.Message);
                return false;
            }
        }

        public static void ClearForTests() { watched.Clear(); }
    }
}
