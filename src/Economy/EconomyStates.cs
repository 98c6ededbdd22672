namespace Torrinex
{
    /// <summary>Where a real-money Sparks order stands (ShopCheckout.PaymentState maps the server's status).</summary>
    public enum SparksPaymentState
    {
        Pending, CheckoutOpen, Checking, Payment, Connecting, Confirming, Syncing, Ready,
        ConnectionIssue, Delayed, SyncDelayed, Review, Reversed,
        Unavailable, Working, HandoffOpened, Confirmed, Reconciling, Crediting, Credited, Error, Unknown
    }

    /// <summary>A content package in the verified cache.</summary>
    public enum ContentState { Missing, Queued, Downloading, Ready, Failed }

    /// <summary>Download order of content packages: a lower value goes first.</summary>
    public enum ContentPriority { EquippedSelf, ActivePreview }

    /// <summary>The self-updater's stage; Downloading through Restarting is a running update, in that order.</summary>
    public enum GameUpdateStage { Idle, Downloading, Verifying, Preparing, Restarting, Failed, Cancelled }

    /// <summary>What the counted play time was spent on (one PlayTimeRecord field each, in its order).</summary>
    public enum PlayActivity { Ranked, Quick, Parties, Bots, FreePlay, Trials, Tutorial, Local }

    /// <summary>The payload slot of a cloud settings value. The int value is CloudEntry.kind on the wire.</summary>
    public enum CloudKind { Text, Number, Whole }

    /// <summary>How an account value reconciles with the device's value.</summary>
    public enum CloudMerge { Replace, Max, FillMissing, TrialVersions }

    /// <summary>What a settings pull does (CloudSettings.Decide).</summary>
    public enum CloudAction { None, Push, Apply, Ask }

    /// <summary>A community challenge notice: a quick room still open to join, or one somebody already took.</summary>
    public enum ChallengeState { Open, Taken }

    /// <summary>
    /// The currency codes of an oddment purchase, one vocabulary for the shop pages, PlayFabShopInventory and
    /// the purchase function's argument: earned sparks, paid sparks, a free claim.
    /// </summary>
    public static class CurrencyKind
    {
        public const string Legume = Copy.Shop.Spark;
        public const string Grain = Copy.Shop.paidSpark;
        public const string Free = "free";
    }

    /// <summary>The two kinds of catalog bundle: one outfit, or a collection of three outfits.</summary>
    public static class ShopBundleKind
    {
        public static readonly string outfit = caa.eei.aaX();
        public static readonly string collection = caa.eei.bdS();
    }
}
