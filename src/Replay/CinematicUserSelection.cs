namespace Torrinex
{
    /// <summary>Subject names of the cinematic model (CinematicFraming) for a clip's selected seat;
    /// None frames nothing, so the keys' targets are absolute.</summary>
    public static class CinematicUserSelection
    {
        public const string Player0 = "selfCar";
        public const string Player1 = "opponent";
        public const string None = "fixed";
    }
}
