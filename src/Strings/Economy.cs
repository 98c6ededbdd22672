namespace Torrinex
{
    /// <summary>The economy's settings keys. Only the keys CloudSettings syncs are here.</summary>
    public static partial class Economy
    {
        public const string Key = "Torrinex.Economy.Sparks";
        public const string RankKey = "Torrinex.Economy.Rank";
        public const string SeasonKey = "Torrinex.Economy.Season";
        public const string UnlockedKey = "Torrinex.Economy.Unlocked";
        public const string OwnedKey = "Torrinex.Economy.Owned";
        public const string EquippedKey = "Torrinex.Economy.Equipped";
        /// <summary>The account record the tutorial gate resolves from (the key TutorialGate writes).</summary>
        public static readonly string ReadKey = global::caa.eei.bws();
    }
}
