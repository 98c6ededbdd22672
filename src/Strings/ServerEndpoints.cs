namespace Torrinex
{
    /// <summary>Sky ring routes on the game's backend (the host comes from RankedMatch's setting). Only the members the leaderboards use are here.</summary>
    public static partial class ServerEndpoints
    {
        public const string SkyRingStart = "sky-ring/start";
        public const string SkyRingFinish = "sky-ring/finish";
        public const string SkyRingBoard = "sky-ring/board";
        public const string PlayerPrefsPrefix = "Torrinex.SkyRing.Best:";
    }
}
