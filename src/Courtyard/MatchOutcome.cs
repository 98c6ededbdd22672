namespace Torrinex
{
    /// How a finished match went for the local side, as the court goals judge it.
    public struct MatchOutcome
    {
        public bool complete, won, human;
        public int botTier;     // the sparring difficulty faced (-1 when not against bots)
        public int myScore, theirScore, theirTouches;
    }
}
