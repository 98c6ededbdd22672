using System;

namespace Torrinex
{
    /// <summary>One seat in a replay frame: its pose, its camera, and the boost and hold state
    /// the replay HUD and soundtrack read. `boostPercent` is 0..100 and counts only when
    /// `boostRecorded`.</summary>
    [Serializable]
    public struct ReplaySeatFrame
    {
        public ReplayPose pose;
        public ReplayCameraPose camera;
        public bool active, boostRecorded, held, braking;
        public int boostPercent;
    }
}
