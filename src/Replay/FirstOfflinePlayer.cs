namespace Torrinex
{
    /// <summary>The names an offline match's two seats carry when the recording has none (the same
    /// defaults the replay index falls back to).</summary>
    public static class FirstOfflinePlayer
    {
        public const string DefaultFirstName = "Wizard 1";
        public const string DefaultSecondName = "Wizard 2";
    }
}
