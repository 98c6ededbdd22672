namespace Torrinex
{
    /// <summary>Party rotation notices.</summary>
    public static class R
    {
        public const string Hold = "Waiting for players to queue.";
        public const string Next_cta = "Queue up for the next round.";
        public const string Winner = "The winner stays on.";
        public const string Host_left = "The host left; the round ended.";
        public const string Sidelined = "A player stepped out; the round was cancelled.";
        public const string Spec_default = "A player became a spectator; the round was cancelled.";
    }
}
