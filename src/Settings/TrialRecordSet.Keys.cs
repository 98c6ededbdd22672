namespace Torrinex
{
    // The prefs keys of the trial records the account copy of the settings carries (CloudSettings.Keys).
    public static partial class TrialRecordSet
    {
        // A trial's own key: <prefix><part><index>, the first three a chamber's layouts, the rest its
        // practice sites (TrialChamber.Key); its cleared flag is that key plus the suffix.
        public const string LayoutPart = "Trial-", SitePart = "Practice-";
        public const string CompletedSuffix = Loc.Language.StorageCleared;
        // Level bests are BestKey(LevelPrefix + level, set).
        public const string LevelPrefix = "Level-";
        public const string ProgressKey = "Torrinex.Trials.Progress";
        public const string TotalTimeKey = "Torrinex.Trials.TotalTime";
        public const string TotalDistanceKey = "Torrinex.Trials.TotalDistance";
        public const string MedalPrefix = "Torrinex.Trials.Medal.";
    }
}
