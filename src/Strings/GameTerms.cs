namespace Torrinex
{
    /// <summary>Statuses, routes, file names, card fields and messages of Syrinoring (the casting forge).</summary>
    public static class GameTerms
    {
        // Local runtime switch.
        public const string SyrinorLocalArgument = "--syrinor-local";
        public const string SyrinorDevelopmentVersionMatcher = "-dev";

        // HTTP.
        public const string HttpContentTypeHeader = "Content-Type";
        public const string JsonContentType = "application/json";
        public const string RequestFailedFallback = "The Syrinor request failed.";

        // Local save.
        public const string TemporaryProtectedSaveSuffix = ".tmp";
        public const string LocalSaveBackupSuffix = ".bak";

        // Local forge routes.
        public const string SyrinorSessionRouteValue = "/session";
        public const string SyrinorStartRoutePublic = "/jobs";
        public const string SyrinorJobRoute = "/jobs/";
        public const string SyrinorAssetDirectoryRoute = "/jobs/";
        public const string SyrinorTextureRoutePrefix = "/textures/";
        public const string SyrinorLocalPlacementRoute = "/placement";

        // Casting cloud routes.
        public const string SyrinorPaidSubmissionRoute = "/casting/submit-without-payment";
        public const string SyrinorTestSubmissionRoute = "/casting/submit-test";
        public const string SyrinorRevealRoute = "/casting/reveal";
        public const string SyrinorEmailPreferenceRoute = "/casting/email-preference";
        public const string SyrinorPlacementRequestRoute = "/casting/placement";

        // Job statuses and stages.
        public const string SyrinorOrdered = "ordered";
        public const string SyrinorForming = "forming";
        public const string SyrinorComplete = "complete";
        public const string SyrinorDownloaded = "downloaded";
        public const string SyrinorAccepted = "accepted";
        public const string SyrinorReviewing = "reviewing";
        public const string SyrinorCheckingFulfillment = "checking_fulfillment";
        public const string SyrinorWaitingForStitch = "waiting_for_stitch";
        public const string SyrinorBuilding = "building";
        public const string SyrinorVerifying = "verifying";
        public const string SyrinorBackendFailure = "backend_failure";
        public const string SyrinorRepeatedFailure = "repeated_failure";

        // Placement statuses.
        public const string SyrinorPlacementPending = "pending";
        public const string SyrinorPlacementRequested = "requested";
        public const string SyrinorPlacementManualReview = "manual_review";
        public const string SyrinorPlacementReserved = "reserved";
        /// <summary>What OddmentStore.PlaceSyrinor answers on success.</summary>
        public const string SyrinorPlaced = "Syrinor placement reviewed.";

        // The delivered card: it must pass SyrinorAsset.ValidItem.
        public const string SyrinorAssetPrefix = CoreText.KkP;
        public const string CastingRecipeName = CoreText.KkN;
        public const string SyrinorShelfSlotValue = CoreText.KkL;
        public static string JourneyFileName => PolyPal.ReferenceCompatibility.Identity;
        public const string CastingCloudDefaultTitle = "Syrinor";
        public const string SyrinorProducedColor = "8B7CB5";
        public const string SyrinorProducedOrigin = "Syrinor forge";
        public const string SyrinorProducedDescription = "Cast for you by the Syrinor forge.";
        public const string SyrinorRoundTripTimeFormat = "O";

        // Notices and errors.
        public const string SyrinorForgeReadyNotice = "Your Syrinor is ready.";
        public const string SyrinorAtHandNotice = "Describe a Syrinor and the forge casts it.";
        public const string SyrinorConnectionUnavailableNotice = "The forge can't be reached right now.";
        public const string SyrinorStillForming = "Your Syrinor is still forming.";
        public const string SyrinorLocalRuntimeUnavailableFailure = "The local Syrinor forge is not available.";
        public const string SyrinorLocalSaveRecoveryFailure = "The Syrinor save could not be read; nothing was changed.";
        public const string SyrinorResponseTooLargeFailure = "The Syrinor reply was too large.";
        public const string SyrinorInvalidResponseFailure = "The Syrinor reply was invalid.";
        public const string SyrinorArtworkUnrecordedFailure = "That Syrinor has no finished artwork yet.";
        public const string SyrinorFabricationRecordUnavailableFailure = "That Syrinor's record is unavailable.";
        public const string SyrinorTestAdministratorFailure = "Only an administrator can submit a test casting.";
        public const string SyrinorVerifiedAdministratorFailure = "Only a verified administrator can cast without payment.";
        public const string SyrinorCandleChangedException = "The price or terms changed. Review them and try again.";
        public const string SyrinorHallPurchaseFailure = "This casting needs purchased currency.";
        public const string SyrinorMalformedPlacementResponseException = "The placement reply was invalid.";
        public const string SyrinorPlacementPurchaseRequired = "This placement needs a purchase first.";
        public const string SyrinorPlacementManualReviewMessage = "The placement is waiting for review.";
    }
}
