namespace Torrinex
{
    public static class Phrase
    {
        public const string Empty = "";
        public const string DialogWorking = "Working…";
        public const string DialogInvalid = "Choose a valid amount.";
        public const string DialogClose = "close";
        public const string DialogCancel = "Cancel";
        public const string ConfigurationPublished = "Configuration ";
        public const string ConfigurationPublishedSuffix = " published for scheme ";
        public const string ConfigurationPublishedEnd = ".";
        public const string CastingStart = "Casting started.";
        public const string CastingOperationFailed = "Casting operation failed: ";
        public const string FriendSearchShort = "Type at least two letters.";
        public const string FriendSearching = "Searching…";
        public const string FriendSearchWait = "Too many searches. Wait a moment.";
        public const string FriendSearchEmpty = "No players found.";
        public const string FriendSearchReady = "Players found.";
        /// <summary>Community service route.</summary>
        public const string Search = "/community/search";
        /// <summary>Shop service paths (ShopCheckout adds the host).</summary>
        public const string ShopKnowledgeEndpoint = "sparks/eligibility";
        public const string ShopOrderEndpoint = "sparks/checkout";
        public const string ShopOrderWorking = "Placing your order…";
        public const string ShopOrderFailed = "The order link could not be trusted.";
        public const string UpdateTitle = "UPDATE";
        public const string UpdatePrivateConfirm = "Download and install this private build? The game restarts when it is ready.";
        /// <summary>A route on the private build service; PrivateRequest adds the host.</summary>
        public const string UpdatePrivateEndpoint = "/dev-builds/download";
        public const string UpdateVerificationFailed = "The build could not be verified.";
    }
}
