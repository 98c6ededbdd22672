using System;

namespace Torrinex
{
    /// <summary>A wizard's visible state in a visual frame: burn injury 0..1 and the body states.</summary>
    [Serializable]
    public struct ReplayWizardVisual
    {
        public float injury;
        public bool floating, downed, staggered;
    }
}
