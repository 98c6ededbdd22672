namespace Torrinex
{
    /// <summary>Key prefixes of the trial records kept apart from the plain trial bests.</summary>
    public static class Records
    {
        public const string OnlineKey = "Torrinex.Trials.Online.";
        public const string ReplayKey = "Torrinex.Trials.Replay.";
        public const string SectorOnlineKey = "Torrinex.Trials.SectorOnline.";
        public const string SectorReplayKey = "Torrinex.Trials.SectorReplay.";
        public const string LevelWarpKey = "Torrinex.Trials.LevelWarp.";
        public const string LapWarpKey = "Torrinex.Trials.LapWarp.";
    }
}
