using UnityEngine;

namespace Torrinex
{
    /// The lobby's request budget. The player's own session queries and the
    /// background challenge poll answer to one gate: spacing, stated as
    /// wall-clock seconds between completed queries, plus one bounded pause
    /// when a query is actually rejected.
    public static class LobbyBudget
    {
        /// A completed quick query is followed by at least this much before
        /// a background query.
        public const float AfterQuickQuery = 6f;
        /// Between two background queries.
        public const float BetweenBackground = 3f;

        /// <summary>
        /// Start far in the past so the first queries after launch are not held back.
        /// </summary>
        static float quickAt = -100f;
        static float backgroundAt = -100f;
        static float quietUntil;

        /// Call when a QuerySessions COMPLETED.
        public static void QuickQuery() { quickAt = Time.unscaledTime; }
        /// Call when a background query COMPLETED.
        public static void BackgroundQuery() { backgroundAt = Time.unscaledTime; }

        /// A query was REJECTED: pause, but only if the pause is longer than
        /// what is already waiting.
        public static void Limited(float seconds)
        {
            // Max, so a shorter pause never cuts a longer one short.
            quietUntil = Mathf.Max(quietUntil, Time.unscaledTime + seconds);
        }

        /// May the BACKGROUND poller query now? Never while the player's own
        /// search is running.
        public static bool BackgroundQueryAllowed
        {
            get { return Allowed(Time.unscaledTime, OnlineRoom.Instance != null && OnlineRoom.Instance.Searching); }
        }

        /// Pure decision.
        public static bool Allowed(float now, bool searching)
        {
            // A quick query at t = 10 holds background queries until t = 16. A background query at
            // t = 20 holds the next until t = 23.
            return !searching && now - quickAt >= AfterQuickQuery
                && now - backgroundAt >= BetweenBackground && now >= quietUntil;
        }
    }
}
