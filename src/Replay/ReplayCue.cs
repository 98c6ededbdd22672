using System;

namespace Torrinex
{
    /// <summary>One replay sound at a replay time. `player` is the seat it belongs to, -1 for the
    /// whole court; `clock` is the clock call's name for a Clock cue.</summary>
    [Serializable]
    public struct ReplayCue
    {
        public float time;
        public ReplayCueKind kind;
        public int player;
        public float gain;
        public string clock;
    }
}
