namespace Torrinex
{
    // Members TrialRunIndex reads from TrialReplays.
    public static partial class TrialReplays
    {
        /// <summary>The file pattern of a saved run (best.wizreplay, latest.wizreplay).</summary>
        public const string RunPattern = "*.wizreplay";

        /// <summary>The name prefix of the folder a retried run's predecessor is moved to.</summary>
        public const string SupersededPrefix = "superseded-";
    }
}
