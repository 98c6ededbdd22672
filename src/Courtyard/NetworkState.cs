using System;
using UnityEngine;

namespace Torrinex
{
    // Only the parts of the network wire types that the world's bodies read and write (the
    // input frames a remote or simulated seat is fed, and a wizard's captured state). The online
    // work owns these types and extends these partials.

    [Flags]
    public enum NetworkButtons : ushort
    {
        Jump = 1, Sprint = 2, EmberCam = 4, Tackle = 8, TackleSuppressed = 16, Glide = 32, FreeAirRoll = 64,
        Cast = 128, TackleHeld = 256
    }

    public partial struct NetworkInputFrame
    {
        public Vector2 move, steer, flight;
        public float roll, pull, stop, yaw, elevation;
        public NetworkButtons buttons;
        public uint dashes, strikes, brakes, recalls;
        public Quaternion view;
        public Vector3 aimOrigin, aimDirection;
    }

    public partial struct NetworkMotorState
    {
        public Vector3 position, velocity, tackleDirection;
        public float energy, air, downed, heat, injury, landingRecovery, shoveAgo, stagger;
        public int tacklePhase, guardHits;
    }
}
