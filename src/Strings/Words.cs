namespace Torrinex
{
    /// <summary>
    /// Texts, object names and error codes of the gift page, goal reel, party lobby and name tags. The members whose
    /// names are codes are a plain stand-in for a hidden-string table: their text is not in the project, so each reads
    /// the one fixed placeholder of caa.eei (eei.standin.cs). The members named for what they hold are filled from
    /// their names.
    /// </summary>
    public static class Words
    {
        public const string E = global::caa.eei.Placeholder;
        public const string Ej = global::caa.eei.Placeholder;
        public const string BF = global::caa.eei.Placeholder;
        public const string wV = global::caa.eei.Placeholder;
        public const string jk = global::caa.eei.Placeholder;
        public const string vd = global::caa.eei.Placeholder;
        public const string BNC = global::caa.eei.Placeholder;
        public const string X = global::caa.eei.Placeholder;
        public const string Q = global::caa.eei.Placeholder;
        public const string WG9 = global::caa.eei.Placeholder;
        public const string WG6 = global::caa.eei.Placeholder;
        public const string WqK = global::caa.eei.Placeholder;
        public const string eB = global::caa.eei.Placeholder;
        public const string BD = global::caa.eei.Placeholder;
        public const string ni = global::caa.eei.Placeholder;
        public const string Hc = global::caa.eei.Placeholder;
        public const string NW002 = global::caa.eei.Placeholder;
        public const string WC027 = global::caa.eei.Placeholder;
        public const string BC = global::caa.eei.Placeholder;
        public const string WC028 = global::caa.eei.Placeholder;
        public const string BED = global::caa.eei.Placeholder;
        public const string WGF = global::caa.eei.Placeholder;
        public const string BNE = global::caa.eei.Placeholder;
        public const string BEE = global::caa.eei.Placeholder;
        public const string WC029 = global::caa.eei.Placeholder;
        public const string WC025 = global::caa.eei.Placeholder;
        public const string WGa = global::caa.eei.Placeholder;
        public const string D = global::caa.eei.Placeholder;
        public const string WC026 = global::caa.eei.Placeholder;
        public const string WGB = global::caa.eei.Placeholder;
        public const string mq = global::caa.eei.Placeholder;
        public const string WRd = global::caa.eei.Placeholder;
        public const string E004 = global::caa.eei.Placeholder;
        public const string E005 = global::caa.eei.Placeholder;
        public const string E007 = global::caa.eei.Placeholder;
        public const string E008 = global::caa.eei.Placeholder;
        public const string F07 = global::caa.eei.Placeholder;
        public const string F11 = global::caa.eei.Placeholder;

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
