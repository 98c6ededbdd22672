namespace Torrinex
{
    /// <summary>The post-match notice after naming a saved replay.</summary>
    public static class MatchPostSaveCopy
    {
        public static class SAVED { public const string Notice = "Replay saved."; }
        public static class UNSAVED { public const string Notice = "The replay could not be saved."; }
    }
}
