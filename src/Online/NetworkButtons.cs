using System;

namespace Torrinex
{
    /// <summary>The held buttons of one input frame.</summary>
    [Flags]
    public enum NetworkButtons : ushort
    {
        None = 0,
        Jump = 1 << 0,
        Sprint = 1 << 1,
        EmberCam = 1 << 2,
        Tackle = 1 << 3,
        TackleSuppressed = 1 << 4,
        Glide = 1 << 5,
        FreeAirRoll = 1 << 6,
        Cast = 1 << 7,
        TackleHeld = 1 << 8
    }
}
