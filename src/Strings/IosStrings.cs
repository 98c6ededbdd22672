namespace Torrinex
{
    /// <summary>Update-check and shop texts of the menu, the public release feed and the private update route.</summary>
    public static class IosStrings
    {
        /// <summary>The public release feed, under the updater's download origin (a setting, not the game's real host).</summary>
        public const string PublicReleaseFeedUrl = GameUpdatePlan.PublicOrigin + "/downloads/public-releases/latest.json";
        /// <summary>A route on the private build service; the menu's PrivateRequest adds the host.</summary>
        public const string ReleaseUpdateUrl = "/dev-builds/latest";
        public const string CheckOffline = "You're offline. Connect to check for updates.";
        public const string CheckFailed = "Couldn't check for updates. Try again later.";
        public const string PrivateCheckFailed = "Couldn't check for a private build. Try again later.";
        public const string PublicReleaseCurrent = "You have the latest release.";
        public const string PublicReleaseAvailable = "A new release is available.";
        public const string PreparedUpdateReturn = "The prepared build is installed. Restart to return to it.";
        public const string CurrentRelease = "You're on release ";
        public const string UpdateRequestHint = ". Ask for a build if you need a newer one.";
        public const string GiftsLoadError = "Couldn't load your gifts.";
        public const string NitroCash = "gold";
        public const string Buying = "Buying…";
        public const string Ordering = "Ordering…";
        public const string Equipping = "Equipping…";
        public const string Unchanged = "Nothing changed.";
        public const string ShopFailed = "The shop couldn't finish that. Try again.";
        public const string Previewing = "Wearing now.";
        public const string None = "none";
        public const string BodyOutfitSlot = "fullLook";
        public const string SocksSlot = "socks";
        public const string ShoeSlot = "shoes";
        public const string OrderStatusUrl = "sparks/order-status";
    }
}
