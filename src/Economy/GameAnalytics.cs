using System;
using System.Collections.Generic;
using PostHog;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The game's analytics sink over PostHog. Every event carries this run's session id and is enriched with
    /// the signed-in account (AnalyticsPlayerIdentity); the account's tallies of service problems
    /// (ServiceHealth) go out beside the events. The PostHog project key and host are not in the tree.
    /// </summary>
    public static class GameAnalytics
    {
        /// <summary>One id per run of the game.</summary>
        public static readonly string SessionId = Guid.NewGuid().ToString("N");

        /// <summary>The id of the online match in play, the same on every peer; null offline.</summary>
        public static string SharedMatchId => RankedMatch.MatchId;

        static readonly AnalyticsPlayerIdentity identity = new AnalyticsPlayerIdentity();
        static bool ready;
        static double activityStartedAt;

        static void Prepare()
        {
            if (!ready)
            {
                ready = true;
                PostHogSDK.Setup(new PostHogConfig { BeforeSend = identity.Enrich });
                activityStartedAt = Time.realtimeSinceStartupAsDouble;
            }
            var account = PlayFabAccount.Instance;
            identity.Synchronize(PostHogSDK.DistinctId, account.PlayerId, account.PublicName, account.EmailAddress,
                account.VerifiedAdmin, PostHogSDK.Reset, PostHogSDK.Identify, PostHogSDK.Alias);
        }

        public static void Event(string name, Dictionary<string, object> properties)
        {
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                Prepare();
                var p = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties);
                p["session_id"] = SessionId;
                PostHogSDK.Capture(name, p);
                ServiceHealth.Drain(problem => { problem["session_id"] = SessionId; PostHogSDK.Capture(ServiceHealth.Event, problem); });
            }
            catch (Exception e) { Debug.LogWarning("Analytics event dropped: " + e.GetType().Name); }
        }

        /// <summary>Closes the activity that was running (a trial, a match, a watch) with how long it lasted.</summary>
        public static void EndActivity(string kind)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            double seconds = ready ? Math.Max(0d, now - activityStartedAt) : now;
            Event("activity_end", new Dictionary<string, object>
            {
                ["activity"] = kind ?? "",
                ["seconds"] = Math.Round(seconds, 1),
                ["match_id"] = SharedMatchId ?? ""
            });
            activityStartedAt = now;
        }

        /// <summary>A trial or duel attempt is about to be reset: the attempt that ends is reported first.</summary>
        public static void BeforeAttemptReset(Courtyard world)
        {
            if (world == null) return;
            EndActivity(world.Trials.Duel ? "duel_attempt" : "trial_attempt");
        }
    }
}
