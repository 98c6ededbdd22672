using System;

namespace Torrinex
{
    /// <summary>The recorded joints of one articulated limb; slot 0/2 left, 1/3 right, 2 and 3 the legs.</summary>
    [Serializable] public struct ReplayLimbPose
    {
        public int slot;
        public ReplayJointPose root, first, second;
    }
}
