namespace Torrinex
{
    /// <summary>Ease names of the cinematic model (CinematicEase) that the clip planner uses.</summary>
    public static class ReplayEase
    {
        public const string Linear = "linear";
    }
}
