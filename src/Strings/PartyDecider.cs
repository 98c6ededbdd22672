namespace Torrinex
{
    /// <summary>Replay match types of party-decided rooms.</summary>
    public static class PartyDecider
    {
        public const string CupType = "cup"; // = MatchModes.Cup
        public const string ModeType = "reference";
        /// <summary>The report mode of a private room, filed as a custom match.</summary>
        public const string ModeType2011 = "private"; // = MatchModes.Private
    }
}
