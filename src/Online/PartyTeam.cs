namespace Torrinex
{
    /// <summary>The two teams of a party room, as the seat-team numbers (Teams.TeamOf).</summary>
    public static class PartyTeam
    {
        public const int A = 0;
        public const int B = 1;
    }
}
