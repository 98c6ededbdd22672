/*
 * Caches the first row of each trial's leaderboard by trial index and fetches it in the background
 * on first request. Get returns null while a load runs or when the trial is ineligible, starts at
 * most one load per trial, and calls the optional callback when that load ends. The whole cache is
 * dropped when the account revision or the world's trial version changes, and a generation counter
 * makes loads begun before that drop discard their results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// The account at the top of a trial's board.
    public sealed class TrialAuthor
    {
        public string name;
        public float score;
        public bool you;
    }

    /// The author of a trial, the first row of its board, cached per trial until
    /// the account or the world's trials change.
    public static class TrialAuthors
    {
        /// <summary>
        /// An empty TrialAuthor records a board with no rows or a failed fetch, so that trial is
        /// not fetched again.
        /// </summary>
        static readonly Dictionary<int, TrialAuthor> known = new Dictionary<int, TrialAuthor>();
        static readonly HashSet<int> loading = new HashSet<int>();
        static TrialVersion version;
        /// <summary>
        /// generation goes up on each Forget and is what running loads compare against.
        /// </summary>
        static int revision = -1, generation;

        public static TrialAuthor Get(Courtyard world, int trial, Action loaded = null)
        {
            var current = world == null ? null : TrialVersion.Of(world);
            // version is null on the first call and after Forget, so only a change between two
            // seen versions forgets; && binds tighter than ||.
            if (revision != PlayFabAccount.Instance.Revision
                || version != null && !version.Same(current)) Forget();
            revision = PlayFabAccount.Instance.Revision;
            version = current;
            TrialAuthor found;
            if (known.TryGetValue(trial, out found)) return found;
            // A non-empty reason means the trial is not ranked, so nothing loads and nothing is
            // cached for it.
            if (Reason(world, trial).Length > 0 || loading.Contains(trial)) return null;
            loading.Add(trial);
            Load(world, trial, loaded);
            return null;
        }

        public static string Reason(Courtyard world, int trial)
        {
            return world == null ? "" : TrialLeaderboards.Eligibility(world, trial);
        }

        static async void Load(Courtyard world, int trial, Action loaded)
        {
            // Snapshots of account and cache generation, taken before the await so a later change
            // can be detected.
            int sign = PlayFabAccount.Instance.Revision, epoch = generation;
            try
            {
                var board = await TrialLeaderboards.Board(world, trial);
                // A result that arrives after a sign-in change or a Forget is dropped instead of
                // cached.
                if (sign != PlayFabAccount.Instance.Revision || epoch != generation) return;
                var row = board.top.Length > 0 ? board.top[0] : null;
                known[trial] = row == null
                    ? new TrialAuthor()
                    : new TrialAuthor { name = row.name, score = row.score, you = row.you };
            }
            catch (Exception e)
            {
                if (sign == PlayFabAccount.Instance.Revision && epoch == generation)
                {
                    Debug.LogWarning("Trial author " + trial + ": " + e.Message);
                    known[trial] = new TrialAuthor();
                }
            }
            finally
            {
                // After a Forget, loading was already cleared and a newer load may own this trial,
                // so a stale load neither removes it nor calls back.
                if (epoch == generation)
                {
                    loading.Remove(trial);
                    loaded?.Invoke();
                }
            }
        }

        public static void Forget()
        {
            known.Clear();
            loading.Clear();
            version = null;
            generation++;
        }
    }
}
