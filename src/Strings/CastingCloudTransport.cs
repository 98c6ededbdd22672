namespace Torrinex
{
    /// <summary>Save keys, headers and the purchase route of the casting service.</summary>
    public static class CastingCloudTransport
    {
        public const string AccountKey = "account-";
        public const string LocalAccountKey = "local";
        public const string AccountSavePrefix = "syrinor-";
        public const string AccountSaveSuffix = ".json";
        public const string PurchaseRoute = "/casting/purchase";
        public const string VersionHeader = "X-Syrinor-Origin";
        public const string TokenHeader = "X-Syrinor-Token";
    }
}
