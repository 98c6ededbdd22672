namespace Torrinex
{
    /// <summary>The codes a failed export ends with, as the player reads them in
    /// "Could not save the video (code)". ReplayExportFailure words each one.</summary>
    public static class ExportResult
    {
        public const string ErrorSource = "REX-SOURCE";
        // The render worker reports this one through caa.eei.BqV(); ReplayExportFailure's switch needs a constant,
        // so it is the placeholder that accessor returns.
        public const string ErrorPermission = global::caa.eei.Placeholder;
        public const string ErrorCanceled = "REX-CANCELED";
        public const string ErrorUnsupported = "REX-UNSUPPORTED";
        public const string ErrorWrite = "REX-WRITE";
        public const string ErrorDiskFull = "REX-DISK-FULL";
    }
}
