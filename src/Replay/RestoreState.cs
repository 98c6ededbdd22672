namespace Torrinex
{
    /// <summary>The restore rows the service retries once a minute: ones the server was still
    /// preparing, and ones whose restore failed. They are RestoreItem's own states
    /// (RestoreItem.Preparing and RestoreItem.Failed).</summary>
    public static class RestoreState
    {
        public const string Found = "preparing";
        public const string Receipt = "failed";
    }
}
