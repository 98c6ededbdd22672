namespace Torrinex
{
    /// <summary>Analytics event property names.</summary>
    public static class AnalyticsKeys
    {
        public const string PlayfabId = "playfabId";
        public const string Email = "email";
        public const string IsInternal = "isInternal";
        public const string Authenticated = "authenticated";
        public const string PlayfabLoggedIn = "playfabLoggedIn";
        public const string PlayerName = "playerName";
    }
}
