using System;

namespace Torrinex
{
    /// <summary>One articulated limb's joints in a replay frame. Slot 0/2 left and 1/3 right;
    /// 2 and 3 are legs (root, hip, knee), 0 and 1 arms (root, forearm, wrist).</summary>
    [Serializable]
    public struct ReplayLimbPose
    {
        public int slot;
        public ReplayJointPose root, first, second;
    }
}
