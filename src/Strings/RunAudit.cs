namespace Torrinex
{
    // The suffix of a run summary staged beside its final name before it replaces it (TrialRunIndex), as
    // TrialReplays stages a replay.
    public static class RunAudit
    {
        public const string Generation = ".next";
    }
}
