namespace Torrinex
{
    /// <summary>Team names, after Teams.TeamColor (team 0 orange, team 1 blue).</summary>
    public static class GameText
    {
        public static string TeamZeroName() => "Orange";
        public static string TeamOneName() => "Blue";
    }
}
