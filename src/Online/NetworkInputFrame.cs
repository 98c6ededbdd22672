using Unity.Netcode;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One tick of a player's input, sent guest to host as raw memory. The press counters
    /// only grow, so a lost frame loses no press.</summary>
    public struct NetworkInputFrame : INetworkSerializeByMemcpy
    {
        public uint sequence, epoch;
        public double sentAt;
        public Vector2 move, steer, flight;
        public float roll, pull, stop, elevation, yaw;
        public Quaternion view;
        public Vector3 aimOrigin, aimDirection;
        public NetworkButtons buttons;
        public uint jumps, shoves, draws, recalls;
        public int brakes, dashes, strikes;

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Finite, in range, and a unit-length aim: what the host will apply.</summary>
        public bool Valid =>
            NetworkProtocol.Finite(move) && move.sqrMagnitude <= 1.01f &&
            NetworkProtocol.Finite(steer) && steer.sqrMagnitude <= 2.01f &&
            NetworkProtocol.Finite(flight) && flight.sqrMagnitude <= 2.01f &&
            Finite(roll) && Mathf.Abs(roll) <= 1.01f &&
            Finite(pull) && Mathf.Abs(pull) <= 1.01f &&
            Finite(stop) && Mathf.Abs(stop) <= 1.01f &&
            Finite(elevation) && Finite(yaw) &&
            Finite(view.x) && Finite(view.y) && Finite(view.z) && Finite(view.w) &&
            NetworkProtocol.Finite(aimOrigin) && NetworkProtocol.Finite(aimDirection) &&
            Mathf.Abs(aimDirection.sqrMagnitude - 1f) < 0.01f &&
            Finite((float)sentAt);
    }
}
