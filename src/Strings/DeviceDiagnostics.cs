namespace Torrinex
{
    public static class DeviceDiagnostics
    {
        public const string LateConfirmationPrefix = "LateConfirmation: ";
        public const string LateConfirmationSuffix = " ";
        public const string LateConfirmationRewriteFailed = "LateConfirmation: could not rewrite the confirmation: ";
    }
}
