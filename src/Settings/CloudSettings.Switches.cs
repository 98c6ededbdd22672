namespace Torrinex
{
    // Which timed events the player has already been shown; one text in the player prefs that the
    // account copy of the settings carries whole (CloudSettings.Keys).
    public static class EventGate
    {
        public const string Key = "Torrinex.EventGate.v1";
    }

    // Launch arguments of the debugging routes.
    public static class DebugRoute
    {
        // A benchmark launch that signs its own account in: account sync stays off for it (CloudSettings.Live).
        public const string ConnectBenchmarkAccountAtLaunch = "--connect-benchmark-account";
    }
}
