namespace Torrinex
{
    public static partial class Game
    {
        public static class Text
        {
            public static string Empty() => "";
            public static string GiftFailed() => "The gift could not be sent. Try again.";
            public static string ConfigurationReading() => "Reading the configuration…";
            public static string ConfigurationChanged() => "The configuration changed while it was being read.";
            public static string ConfigurationDownloaded() => "Configuration downloaded (scheme ";
            public static string ConfigurationDownloadedEnd() => ").";
            public static string ConfigurationReviewFirst() => "Configuration downloaded. Review it before playing.";
            public static string RulesChanged() => "Rules changed";
            public static string PlayerLinkWorking() => "Linking the player…";
            public static string PlayerLinkUnavailable() => "Player linking is unavailable right now.";
            public static string CollectionWorking() => "Updating the collection…";
            public static string CollectionUnavailable() => "The collection is unavailable right now.";
            public static string PlayerLocationModeration() => "/community/moderation/overview";
            public static string ShopWorking() => "Working…";
        }
    }
}
