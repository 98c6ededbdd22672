namespace Torrinex
{
    /// <summary>Camera names of the cinematic model as the clip planner names them: riding a
    /// recorded camera is an absolute keyed camera ("fixed"); a fixed framing is an orbit around
    /// its subject ("broadcast", by yaw, radius and height).</summary>
    public static class CinematicCameraMode
    {
        public const string RidingUser = "fixed";
        public const string Fixed = "broadcast";
    }
}
