namespace Torrinex
{
    // Launch arguments of the runs that must not remember an account on this device (PlayFabAccount.PersistenceEnabled).

    // Several local players on one desktop, each its own process.
    public static class DesktopLocalPlayers
    {
        public const string Option = "--desktop-local-players";
    }

    // Renders the wardrobe for capture.
    public static class WardrobeCapture
    {
        public const string CaptureOption = "--wardrobe-capture";
    }

    // Captures with the screen blacked out.
    public static class BlackoutCapture
    {
        public const string CaptureOption = "--blackout-capture";
    }
}
