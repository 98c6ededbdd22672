namespace Torrinex
{
    public static class BallerTerms
    {
        public const string CourtGoal = "court goal";
        public const string PlayerDesk = "goal";
    }
}
