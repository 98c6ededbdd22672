/*
 * Runs ranked trial attempts against the leaderboard service and reads boards and version history.
 * Begin checks eligibility, snapshots the physics and queues an attempt-start request. Finish then
 * checks the outcome and queues a score submission that awaits that attempt's token. Start and
 * submit requests share one chained queue so they run in order, and each start waits until 0.6 s
 * after the previous start request ended. A generation counter and the account revision stop older
 * attempts after a newer Begin, Cancel or account change, and Notice holds the status text for the
 * current attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Ranked trial courses.</summary>
    public static class TrialLeaderboards
    {
        /// <summary>
        /// One attempt's state: finished is set by Finish, and submitting marks a queued score,
        /// which keeps the attempt live after a newer Begin.
        /// </summary>
        private sealed class Attempt
        {
            public Courtyard world; public int trial, revision, generation;
            public string physics;
            public Task<string> token; public bool finished, submitting, daily;
            public TrialReplaySubmission replay; // set for a shared replay: the ghost rides with the score
        }

        /// <summary>
        /// Without a version the world's current one is used; History passes trial 0 for its
        /// account-wide fetch.
        /// </summary>
        private static TrialCourseRequest Course(Courtyard world, int trial, TrialVersion version = null)
        {
            if (version == null) version = TrialVersion.Of(world);
            return new TrialCourseRequest { trial = trial, scheme = version.scheme, configurationVersion = version.version,
                configurationHash = version.hash, recordSet = version.recordSet };
        }
        /// <summary>One account-wide fetch; the per-version split happens locally.</summary>
        public static async Task<TrialVersionHistory> History(Courtyard world)
        {
            string json = await Request(Copy.CoS, JsonUtility.ToJson(Course(world, 0)));
            // A reply lacking the expected marker is treated as a failed fetch.
            if (string.IsNullOrEmpty(json) || !json.Contains(Copy.Cos)) throw new System.IO.IOException(Copy.CoT);
            return TrialRecordSet.ParseVersions(json);
        }
        private static Task<string> Request(string path, string json)
        {
            return RankedMatch.RequestJson(path, json);
        }
        /// <summary>
        /// Chains each job after the last queued one and makes it the new tail, so jobs run one at
        /// a time in call order.
        /// </summary>
        private static Task<T> Queue<T>(Func<Task<T>> run)
        {
            Task<T> task = RunAfter(requests, run);
            requests = task;
            return task;
        }
        /// <summary>
        /// A failure of the earlier job is swallowed here so it cannot stop later ones; that job's
        /// own caller still sees its exception.
        /// </summary>
        private static async Task<T> RunAfter<T>(Task previous, Func<Task<T>> run)
        {
            try
            {
                await previous;
            }
            catch (Exception)
            {
            }
            return await run();
        }
        public static string Notice { get; private set; } = Copy.E;
        private static Attempt attempt;
        private static Task requests = Task.CompletedTask;
        private static int generation;
        private const int StartSpacingMilliseconds = 600;
        /// <summary>
        /// Stopwatch time in seconds before which no start request is sent; it starts at 0, so the
        /// first start is immediate.
        /// </summary>
        private static double nextStartAt;

        /// <summary>
        /// Compares two parsed configurations field by field using the schema. Fields of type
        /// Copy.BIL allow a difference up to max(0.0005, 2e-5 × |a|), so 100 allows 0.002; every
        /// other field must match exactly. Empty input or a length mismatch gives false.
        /// </summary>
        public static bool SamePhysics(string first, string second, bool earnedStats = false)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return false;
            float[] a = GameConfiguration.Parse(first).values;
            float[] b = GameConfiguration.Parse(second).values;
            if (a.Length != b.Length) return false;
            for (int i=0; i<a.Length; i++)
            {
                ConfigurationField field = GameConfiguration.Schema.fields[i];
                // With earnedStats, these three fields are ignored.
                if (earnedStats && (field.name == Copy.bOV || field.name == Copy.bOv
                    || field.name == Copy.bOW)) continue; // not part of the physics
                float epsilon = field.type == Copy.BIL
                    ? Mathf.Max(.0005f, Mathf.Abs(a[i]) * 2e-5f) : 0f;
                if (Mathf.Abs(a[i] - b[i]) > epsilon) return false;
            }
            return true;
        }
        /// <summary>
        /// True only when stats are not previewed and the current tuning matches the published
        /// physics.
        /// </summary>
        public static bool Standard(Courtyard world)
        {
            return world != null && !world.Progress.PreviewStats
                && SamePhysics(world.PublishedPhysics, GameConfiguration.Capture(world.tuning), world.tuning
                    .progressionScaling);
        }
        /// <summary>
        /// Checks run in order and the first failure's message is returned; callers treat a
        /// zero-length result as eligible.
        /// </summary>
        public static string Eligibility(Courtyard world, int trial)
        {
            if (!world.Trials.Available(trial)) return Copy.bOw;
            if (world.Trials.PracticeOnly(trial)) return Copy.bOX;
            if (!PlayFabAccount.Instance.SignedIn) return Copy.bOx;
            if (world.Progress.PreviewStats) return Copy.bOY;
            return !Standard(world) ? Copy.bOy : Copy.E;
        }
        public static void Begin(Courtyard world, int trial)
        {
            // Bumping generation and dropping the old attempt first stops any earlier unsubmitted
            // attempt from being live or writing Notice.
            generation++;
            attempt = null;
            Notice = Eligibility(world, trial);
            if (Notice.Length > 0)
            {
                Debug.Log(Copy.bOZ + trial + Copy.bOz + Notice);
                return;
            }
            Attempt context = new Attempt { world = world, trial = trial, generation = generation,
                revision = PlayFabAccount.Instance.Revision, physics = GameConfiguration.Capture(world.tuning),
                replay = world.Trials.Presentation?.Submission };
            attempt = context;
            Notice = Copy.boA;
            TrialCourseRequest course = Course(world, trial);
            // The pending daily flag is consumed once per Begin; the server's reply can overwrite
            // it.
            course.daily = context.daily = DailyCourt.ConsumePending(trial);
            // The start is queued and its task kept, so Submit can await the token later.
            context.token = Queue(() => Start(context, course));
        }
        public static void Cancel()
        {
            generation++;
            attempt = null;
            Notice = Copy.E;
        }
        private static double Now() { return (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency; }
        private static Task Delay(int milliseconds) { return Task.Delay(milliseconds); }
        /// <summary>
        /// The attempt must belong to the current account revision. A submitting or daily attempt
        /// stays live across newer Begins; any other must be unfinished and of the current
        /// generation.
        /// </summary>
        private static bool Live(Attempt context) { return context.revision == PlayFabAccount.Instance.Revision && (context.submitting || context.daily || (!context.finished && context.generation == generation)); }
        private static async Task<string> SendStart(Attempt context, string json)
        {
            // Live is rechecked after each wait, since a Cancel may land during it; with
            // nextStartAt 0.25 s ahead this waits 250 ms, then breaks.
            while (Live(context))
            {
                int milliseconds = (int)Math.Ceiling(Math.Max(0, nextStartAt - Now()) * 1000);
                if (milliseconds <= 0) break;
                await Delay(milliseconds);
            }
            if (!Live(context)) return null;
            try
            {
                return await Request(Copy.bFo, json);
            }
            finally
            {
                // Spacing counts from the end of every sent request, whether it succeeded or
                // threw.
                nextStartAt = Now() + .6;
            }
        }
        private static async Task<string> Start(Attempt context, TrialCourseRequest course)
        {
            try
            {
                if (!Live(context)) return null;
                string json = JsonUtility.ToJson(course);
                string reply = null;
                bool retry = false;
                try
                {
                    reply = await SendStart(context, json);
                }
                catch (RankedTransientFailure error) when (error.Code == Copy.bFn)
                {
                    // One specific transient code earns a single retry, which again waits for
                    // spacing; other errors go to the outer catch.
                    retry = true;
                }
                if (retry) reply = await SendStart(context, json);
                // A null reply means the attempt stopped being live, and the null token makes
                // Submit do nothing.
                if (reply == null || context.revision != PlayFabAccount.Instance.Revision) return null;
                TrialAttemptReply response = JsonUtility.FromJson<TrialAttemptReply>(reply);
                string token = response?.attempt;
                if (string.IsNullOrEmpty(token)) throw new System.IO.IOException(Copy.Cot);
                context.daily = response.daily; // the server decides
                if (!context.finished) Status(context, context.daily ? Copy.Cou : Copy.CoU);
                Debug.Log(Copy.CoV + context.trial);
                return token;
            }
            catch (Exception error)
            {
                // The error text is matched by substring to pick one of three status messages.
                if (!context.finished || context.submitting) Status(context, error.Message
                    .Contains(Copy.Cov) ? Copy.Cox : error.Message.Contains(Copy.CoW) ? Copy.CoX : Copy.Cow);
                Debug.LogWarning(Copy.CoY + context.trial + Copy.Bq + error.Message);
                return null;
            }
        }
        private static void Status(Attempt context, string message)
        {
            if (context.generation != generation || context.revision != PlayFabAccount.Instance.Revision) return;
            Notice = message;
        }
        /// <summary>Rejected and zero observations are not ranked or timed outputs.</summary>
        public static Task Finish(Courtyard world, int trial, float score, bool passed,
            bool rejected)
        {
            // The attempt is taken and cleared first, so a second Finish for the same run finds
            // nothing.
            Attempt pending = attempt;
            attempt = null;
            bool unconditional;
            // Groups trials by threes: trials 0–2, 9–11, 15–17 and 21–23 are submitted even when
            // not passed; all others need passed.
            switch (trial / 3)
            {
                case 0: case 3: case 5: case 7:
                    unconditional = true;
                    break;
                default:
                    unconditional = false;
                    break;
            }
            if (pending == null || world != pending.world || trial != pending.trial) return Task.CompletedTask;
            pending.finished = true;
            // Rejected, non-finite, zero or negative scores are never submitted.
            if (rejected || !float.IsFinite(score) || score <= 0 || (!unconditional && !passed))
            {
                Status(pending, Copy.boa);
                return Task.CompletedTask;
            }
            string reason = Eligibility(world, trial);
            // Eligibility is checked again, and physics changed since Begin refuses the score.
            if (reason.Length > 0 || !SamePhysics(pending.physics, GameConfiguration.Capture(world.tuning),
                world.tuning.progressionScaling))
            {
                Status(pending, reason.Length > 0 ? reason : Copy.boB);
                return Task.CompletedTask;
            }
            Status(pending, Copy.bob);
            // Marking it submitting keeps it live until the queued submit runs.
            pending.submitting = true;
            return Queue(() => Submit(pending, score));
        }

        private static async Task<bool> Submit(Attempt pending, float score)
        {
            try
            {
                // A null token means the start failed or was dropped, so nothing is sent.
                string token = await pending.token;
                if (token == null || PlayFabAccount.Instance.Revision != pending.revision) return false;
                string result = await Request(Copy.Coy,
                    JsonUtility.ToJson(new TrialScoreRequest { attempt = token, score = score }));
                if (PlayFabAccount.Instance.Revision != pending.revision) return false;
                // The replay rides with the score.
                pending.replay?.Grant(token, result);
                if (pending.daily) DailyCourt.Invalidate(); // the board just learned today's time
                Status(pending, pending.daily ? Copy.Coz : Copy.CoZ);
                Debug.Log(Copy.CPA + pending.trial + Copy.CeA + score);
                return true;
            }
            catch (Exception error)
            {
                Status(pending, Copy.CPa);
                Debug.LogWarning(Copy.CPB + pending.trial + Copy.Bq + error.Message);
                return false;
            }
        }
        public static async Task<TrialBoard> Board(Courtyard world, int trial, TrialVersion version = null)
        {
            string json = await Request(Copy.CoR, JsonUtility.ToJson(Course(world, trial, version)));
            TrialBoard board = JsonUtility.FromJson<TrialBoard>(json);
            // Every shown entry is ranked, finite, positive and its name 64 characters at most.
            if (board?.top == null || board.top.Length > 100 || board.top.Any(entry =>
                entry == null || entry.rank < 1 || !float.IsFinite(entry.score) || entry.score <= 0 || (entry.name?.Length ?? 0) > 64))
                throw new System.IO.IOException(Copy.Cor);
            if (board.you != null && board.you.rank == 0) board.you = null; // rank 0 is never ranked
            return board;
        }
    }

    /// <summary>One version partition: the number and its own record.</summary>
    [Serializable] public sealed class TrialVersion
    {
        public int version; public string scheme = Copy.E, hash = Copy.E;
        public int recordSet = 4; // the courses this record was earned on; missing = 4
        /// <summary>
        /// Best scores indexed by trial, 24 slots by default.
        /// </summary>
        public float[] scores = new float[24];
        public bool Same(TrialVersion other)
        {
            // Compares only the identifying fields, never scores.
            return other != null && scheme == other.scheme && version == other.version
                && hash == other.hash && recordSet == other.recordSet;
        }
        /// <summary>
        /// A suffix is added when recordSet is below 4.
        /// </summary>
        public string Label { get { return Copy.HH + version + (recordSet < 4 ? Copy.boC : Copy.E); } }
        /// <summary>
        /// A null array or out-of-range trial gives 0.
        /// </summary>
        public float BestScore(int trial) { return scores != null && trial >= 0 && trial < scores.Length ? scores[trial] : 0f; }
        public static TrialVersion Of(Courtyard world)
        {
            // recordSet and scores stay at their defaults, so Same against a fetched version
            // requires its recordSet to be 4.
            return new TrialVersion { scheme = GameConfiguration.SchemeName(Ruleset.SchemeOf(world.tuning)),
                version = world.ConfigurationVersion, hash = world.ConfigurationHash ?? Copy.E };
        }
    }
    /// <summary>The player's versions trials could reach, one entry each.</summary>
    [Serializable] public sealed class TrialVersionHistory
    {
        public List<TrialVersion> versions = new List<TrialVersion>();
    }
}
