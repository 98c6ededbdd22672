namespace Torrinex
{
    /// <summary>The restore rows the service retries once a minute: ones the server was still
    /// preparing, and ones whose restore failed: the states ReplayRestorer writes through caa.eei.</summary>
    public static class RestoreState
    {
        public static readonly string Found = caa.eei.Zd();
        public static readonly string Receipt = caa.eei.FC();
    }
}
