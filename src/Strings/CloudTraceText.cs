namespace Torrinex
{
    public static class CloudTraceText
    {
        public const string SettingsBlobTooLarge = "CloudSettings: the settings are too large to upload; the account copy is unchanged.";
        public const string SyncFailed = "CloudSettings: sync failed: ";
        public const string SyncFailedPushRestored = "CloudSettings: sync failed while restoring the account copy: ";
        public const string UploadFailed = "CloudSettings: upload failed: ";
    }
}
