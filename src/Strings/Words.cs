namespace Torrinex
{
    /// <summary>Texts, object names and error codes of the gift page, goal reel, party lobby and name tags.</summary>
    public static class Words
    {
        // Shared pieces.
        public const string E = "";
        public const string Ej = "\n";
        public const string BF = " — ";
        public const string wV = ": ";
        public const string jk = ", ";
        public const string vd = " players";
        public const string BNC = "Wizard";

        // Online name.
        public const string X = "Names need 3 to 16 letters, digits or underscores.";
        public const string Q = "Name saved.";

        // Party lobby after a match.
        public const string WG9 = "a rematch";
        public const string WG6 = "a new party match";
        public const string WqK = "Next: ";
        public const string eB = ". ";
        public const string BD = "Everyone is ready.";
        public const string ni = "Waiting for ";
        public const string Hc = ".";
        public const string NW002 = "The party has closed.";
        public const string WC027 = "Choose what the party plays next.";
        public const string BC = " is choosing what's next.";
        public const string WC028 = "stayed for the results";
        public const string BED = "left";
        public const string WGF = "ready";
        public const string BNE = "deciding";
        public const string BEE = "Party closed.";
        public const string WC029 = "Everyone is still here.";

        // Name tags.
        public const string WC025 = "NameTag";
        public const string WGa = "Player";
        public const string D = "Label";
        public const string WC026 = "Player ";
        public const string WGB = "Bot";
        /// <summary>Built-in font file name.</summary>
        public const string mq = "LegacyRuntime.ttf";
        /// <summary>Resources path of the floating name tags' font.</summary>
        public const string WRd = "Fonts/NameTagFloating";

        // Gift requests (IOException messages).
        public const string E004 = "E004: the gift list is invalid.";
        public const string E005 = "E005: a gift in the list is invalid.";
        public const string E007 = "E007: the gift reply is too large.";
        public const string E008 = "E008: the gift request failed.";
        public const string F07 = "F07: sign in to see your gifts.";
        public const string F11 = "F11: the account changed during the gift request.";

        // Gift page.
        public const string GiftDrop = "GIFTS";
        public const string CheckingGifts = "Checking for gifts…";
        public const string CheckGifts = "Check for gifts";
        public const string NoGifts = "No gifts yet.";
        public const string NewMessages = "You have gifts.";
        public const string New = "NEW";
        public const string GiftReceived = "GIFT RECEIVED";
        public const string GiftReadLater = "It stays here to read later.";
        public const string SharedToYou = "Shared with you";
        public const string OpenCollection = "open-collection";
        public const string Collection = "Open collection";
        public const string Back = "Back";
        public const string CloseReading = "Close";

        // Goal replays and the highlight reel.
        public const string GoalReplay = "GOAL REPLAY";
        public const string ScoredBy = "Scored by ";
        public const string Celebrating = "Celebrating with";
        public const string Skip = "Skip";
        public const string GoalReel = "GOAL REEL";
        public const string BackKeys = "collector-back";
        public const string NoGoalsThisTime = "No goals this time.";
        public const string ScoreSeparator = " – ";
        public const string PreviousPage = "highlight-page";
        public const string PageText = "Page ";
        public const string PageSeparator = " / ";
        public const string VideoFormat = "highlight-format";
        public const string VideoVertical = "Vertical ";
        public const string VideoLandscape = "Landscape ";
        public const string SaveGoal = "save-goal";
        public const string BrowserDownload = "Save this goal";
        public const string SaveAll = "save-all";
        public const string BrowserBatch = "Save all goals: ";
        public const string Cancel = "cancel";
        public const string ExportRendering = "Rendering… (cancel)";
        public const string Open = "open-exports";
        public const string WaitingSyncs = "Open folder";
        public const string HighlightFromClock = " by ";
        public const string FormatOneDecimalAndS = "0.0' s'";
        public const string ThisOneTo = "This highlight can't be shown: ";
        public const string ExportFailedPrefix = "Export failed: ";
        public const string AudioConfig = "HighlightVoice";
    }
}
