namespace Torrinex.Wording
{
    // Menu entry titles (Presentation/GameMenu) and the casting hall's text and object names (Rpg/GameMenu), read
    // there as L through a using alias. It lives outside namespace Torrinex because ReplayRestorer.cs names the
    // caa.eei table L with its own alias, which a Torrinex.L would hide.
    public static class L
    {
        public static string MenuPlay() => "Play";
        public static string MenuTraining() => "Training";
        public static string MenuProfile() => "Profile";
        public static string MenuSettings() => "Settings";
        public static string MenuOnline() => "Online";
        public static string MenuDuel() => "Duel";
        public static string MenuWatch() => "Watch";
        public static string MenuFreePlay() => "Free Play";
        public static string MenuTrials() => "Trials";
        public static string Lessons() => "Lessons & Tips";
        public static string MenuGuide() => "Controller Layout";
        public static string MenuAccount() => "Account";
        public static string MenuAdmin() => "Admin";
        public static string AdminPlayerOverview() => "Players";
        public static string AdminCameraTuning() => "Camera Tuning";
        public static string AdminConfigurationRelease() => "Review Configuration";
        public static string AdminSettingsHistory() => "Settings History";
        public static string SettingRules() => "Game Rules";
        public static string AdminUtilities() => "Player Tools";
        public static string SettingField() => "Court";
        public static string ConfirmLabel() => "Confirm";
        public static string Blank() => "";

        public static string TutorialRowAct0() => "begin the tutorial";
        public static string TutorialRowAct1() => "continue with act two";
        public static string TutorialRowAct2() => "continue with act three";
        public static string TutorialRowAct3() => "finish the last act";
        public static string TutorialRowAdvanced() => "try the Scholar Yard";
        public static string TutorialRowAdvancedDone() => "replay any part of the tutorial";
        public static string TutorialBadgePrefix() => "";
        public static string TutorialBadgeSuffix() => "/4";
        public static string TutorialBadgeAdvanced() => "Scholar";
        public static string TutorialBadgeDone() => "Done";

        // Casting hall: object names.
        public const string CollectionChrome = "Casting Chrome";
        public const string CastingBack = "CastingBack";
        public const string Casting = "Casting";
        public const string CastingHistoryTitle = "Casting History";
        public const string CastingInteract = "CastingInteract";
        public const string CastingLeave = "CastingLeave";
        public const string CastingStopOffering = "CastingStopOffering";
        public const string CastingSend = "CastingSend";
        public const string CastingHistoryRestore = "CastingHistoryEntry";
        public const string CastingHistoryReview = "CastingHistoryReview";
        public const string CastingHistoryPrevious = "CastingHistoryPrevious";
        public const string CastingHistoryNext = "CastingHistoryNext";
        public const string CastingHistoryRefresh = "CastingHistoryRefresh";
        public const string CastingHistoryIdentifier = "CastingHistoryBlurb";
        public const string CastingPreview = "CastingPreview";

        // Casting hall: text.
        public const string CastingFitPage = "";
        public const string CastingHistoryDateFormat = "d MMM yyyy, HH:mm";
        public const string CastingEmberTitle = "The Casting Hall";
        public const string CastingEmberBody = "Describe an oddment and the hall casts it for you. Casting opens with the full game.";
        public const string CastingJoin = "Find out more";
        public const string CastingReceivedTitle = "Your casting is ready";
        public const string CastingReceivedBody = "Wear it now, or keep it in your collection for later.";
        public const string CastingEquip = "Wear it";
        public const string CastingKeep = "Keep it";
        public const string CastingCompositeNote = "The preview is a composite; the final piece may differ slightly.";
        public const string CastingDeliveryUnconfirmedTitle = "Delivery not confirmed";
        public const string CastingFailedTitle = "The casting failed";
        public const string CastingDeliveredTitle = "Your casting has arrived";
        public const string CastingListeningTitle = "The hall is casting";
        public const string CastingSignInBody = "Sign in to follow your casting.";
        public const string CastingDeliveryLocalBody = "This device could not confirm the casting with the server. Retry to check again.";
        public const string CastingDeliveredBody = "Open it to see what the hall made.";
        public const string CastingListeningBody = "This takes a few minutes. You can leave the hall; the casting carries on.";
        public const string CastingStartOver = "Start over";
        public const string CastingRetry = "Retry";
        public const string CastingCheckAgain = "Check again";
        public const string CastingRejectedTitle = "Casting refused, embers refunded";
        public const string CastingNotRejectedTitle = "Casting refused";
        public const string CastingRequestFailed = "Casting request failed";
        public const string CastingRejectBody = "The hall could not cast this description.";
        public const string CastingRefundUpdated = "Your embers were returned.";
        public const string CastingRefundPooled = "The refund was declined for this casting.";
        public const string CastingEmbersRefunded = "Your embers will be returned.";
        public const string CastingSupportCode = "Support code: ";
        public const string CastingCopy = "";
        public const string CastingContentReady = "CastingContentReady";
        public const string CastingDismiss = "CastingDismiss";
        public const string CastingDiscardContinue = "CastingDiscardContinue";
        public const string CastingDraftHint = "Write a description first.";
        public const string CastingSignInHint = "Sign in to cast.";
        public const string CastingManual = "Back to the book";
        public const string CastingBackText = "Back";
        public const string CastingFitPrompt = "Move and turn the piece to fit it";
        public const string CastingHistoryPrompt = "Choose a casting to open it";
        public const string CastingBookPrompt = "Describe the oddment you want cast";
        public const string CastingProductionOpenNote = "Casting is not open in this build.";
        public const string CastingKicTitle = "Casting Hall";
        public const string CastingVisit = "Visit";
        public const string CastingClose = "Leave";
        public const string CastingFinishAdjustment = "Finish";
        public const string CastingStep = "Leave the hall?";
        public const string CastingLeaveEditor = "Your description is kept for when you come back.";
        public const string CastingStay = "Stay";
        public const string CastingOpenAgain = "Open again";
        public const string CastingOfferingReady = "Ready to open";
        public const string CastingHistoryWaiting = "Waiting";
        public const string CastingHistoryRunning = "Casting";
        public const string CastingInProgress = "In progress";
        public const string CastingHistoryRange = "–";
        public const string CastingHistoryOf = " of ";
        public const string CastingCheckingHistory = "Checking your castings...";
        public const string CastingHistoryTapHint = "Choose a casting to see it again.";
        public const string CastingHistorySignInHint = "Sign in to see your castings.";
        public const string CastingHistoryEmpty = "Nothing cast yet.";
        public const string CastingHistorySignInBody = "Your castings are kept with your account.";
        public const string CastingHistoryRitual = "An untitled casting";
        public const string CastingPrevious = "Previous";
        public const string CastingNext = "Next";
        public const string SouthActionPrompt = "";
        public const string ActionPromptPrefix = "";
        public const string EmberactingPromptKeyPrefix = "Press ";
        public const string EmberactingPromptSeparator = " to ";
        public const string CastingReadPortrait = "read the portrait";
        public const string CastingVisitObject = "look closer";
        public const string CastingMatchesHere = "walk up to a portrait or an object";
        public const string EmberactingPromptSuffix = "";
    }
}
