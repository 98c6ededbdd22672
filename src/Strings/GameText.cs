namespace Torrinex
{
    public static class GameText
    {
        public static string TeamZeroName() => "Blue";
        public static string TeamOneName() => "Red";
    }
}
