using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The day's shared exhibition, as the server names it. The reply is kept
    /// per account revision and re-read once it is a minute old; failed reads
    /// back off before the next attempt.
    /// </summary>
    public static class DailyCourt
    {
        private static DailyReply today;
        private static bool loading;
        private static float retryAt;
        private static int failures;
        private static bool pending;
        private static string error = "";
        private static float loadedAt = -1000f;
        private static int revision = -1;
        private static int accountRevision = -1;

        /// <summary>Today's board, as last read for the signed-in account.</summary>
        public static DailyReply Today
        {
            get
            {
                SyncAccount(PlayFabAccount.Instance.Revision);
                return today;
            }
        }

        /// <summary>The error from the last read, or empty.</summary>
        public static string Error
        {
            get { return error; }
            private set { error = value; }
        }

        public static bool Loading
        {
            get { return loading; }
            private set { loading = value; }
        }

        /// <summary>Forgets everything read for another account.</summary>
        private static void SyncAccount(int rev)
        {
            // A change of revision drops the reply, the mark and the backoff, so one account's
            // failures never delay another's first read.
            if (accountRevision == rev) return;
            accountRevision = rev;
            today = null;
            Error = "";
            Pending = false;
            loadedAt = -1000f;
            revision = -1;
            retryAt = 0f;
            failures = 0;
        }

        /// <summary>Set when the next bout launched is the day's exhibition.</summary>
        public static bool Pending
        {
            get { return pending; }
            private set { pending = value; }
        }

        public static bool Stale
        {
            // True with no reply, with a reply over 60 seconds old, or with one read under another
            // revision. Reading Today here runs the account sync first.
            get { return Today == null || Time.realtimeSinceStartup - loadedAt > 60f || !(revision == PlayFabAccount.Instance.Revision); }
        }

        /// <summary>Makes the next Stale check ask the server again.</summary>
        public static void Invalidate()
        {
            // Time since startup minus -1000 always exceeds 60, so Stale holds until a successful
            // read sets loadedAt again.
            loadedAt = -1000f;
        }

        public static async void Refresh(Courtyard world, Action done = null)
        {
            if (world == null || !PlayFabAccount.Instance.SignedIn) return;
            SyncAccount(PlayFabAccount.Instance.Revision);
            if (Loading || Time.realtimeSinceStartup < retryAt) return;

            await RefreshRequest(
                async () =>
                {
                    DailyRequest r = new DailyRequest
                    {
                        scheme = GameConfiguration.SchemeName(Ruleset.SchemeOf(world.tuning)),
                        trial = 0,
                        configurationVersion = world.ConfigurationVersion,
                        configurationHash = world.ConfigurationHash ?? ""
                    };
                    string json = await RankedMatch.RequestJson("/api/opening/today", JsonUtility.ToJson(r), default(CancellationToken));
                    return JsonUtility.FromJson<DailyReply>(json);
                },
                PlayFabAccount.Instance.Revision,
                () => PlayFabAccount.Instance.Revision,
                () => Time.realtimeSinceStartup,
                done);
        }

        private static async Task RefreshRequest(Func<Task<DailyReply>> read, int rev, Func<int> currentRevision, Func<float> now,
            Action done)
        {
            SyncAccount(rev);
            if (Loading || now() < retryAt) return;
            // Set before the yield, so a second call during the hop returns at the check above.
            Loading = true;
            await Task.Yield();

            try
            {
                try
                {
                    if (rev != currentRevision()) return; // the account moved while the hop did
                    DailyReply fetched = await read();
                    // A reply without everyone, or with trial outside 0 to 23, counts as a failed
                    // read and takes the backoff below.
                    if (fetched == null || fetched.trial < 0 || fetched.trial >= 24 || fetched.everyone == null)
                        throw new IOException("the blank answer");
                    // A reply that arrives after the account changed is dropped.
                    if (rev == currentRevision())
                    {
                        today = fetched;
                        Error = "";
                        loadedAt = now();
                        revision = rev;
                        retryAt = 0f;
                        failures = 0;
                    }
                }
                catch (Exception)
                {
                    // Every exception is one thing here: the read did not happen.
                    if (rev == currentRevision())
                    {
                        Error = "Couldn't fetch today's opening. Tap to retry.";
                        failures = Math.Min(failures + 1, 3);
                        // Failures cap at 3, so waits run 30, 60, then 120 seconds, and stay at
                        // 120 until a read succeeds.
                        retryAt = now() + (failures == 1 ? 30f : failures == 2 ? 60f : 120f);
                        Debug.LogWarning("DAILY COURT: the morning's opening could not be read");
                    }
                }
            }
            finally
            {
                Loading = false;
                // Loading clears on every exit, the early return included. Done runs only while
                // the account is unchanged.
                if (rev == currentRevision()) done?.Invoke();
            }
        }

        /// <summary>
        /// Play the day's exhibition: marks the next bout as the daily one and
        /// launches the trial.
        /// </summary>
        public static void Play(Courtyard world, GameMenu menu, int trial)
        {
            if (world == null || !world.Trials.Available(trial)) return;
            Pending = true;
            menu.Launch(trial);
        }

        /// <summary>Clears the mark and tells whether the launched trial is today's.</summary>
        public static bool ConsumePending(int trial)
        {
            if (!Pending) return false;
            // The mark is spent even when the trial is not today's, so it covers one launch only.
            Pending = false;
            return Today != null && Today.trial == trial;
        }

        public static string Ordinal(int n)
        {
            int m = n % 100;
            // This tests n % 100, so 111, 112 and 113 take th. Negative n always gets th, since C#
            // remainders keep the sign.
            if (m is 11 or 12 or 13) return n + "th";
            switch (n % 10)
            {
                case 1: return n + "st";
                case 2: return n + "nd";
                case 3: return n + "rd";
                default: return n + "th";
            }
        }
    }
}
