using Unity.Netcode;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One wizard's authoritative state in a snapshot. An energy of -1 is hidden from this viewer.</summary>
    public struct NetworkMotorState : INetworkSerializeByMemcpy
    {
        public Vector3 position, velocity, tackleDirection;
        public Quaternion rotation;
        public float energy, air, heat, injury, downed, stagger, landingRecovery, shoveAgo;
        public int tacklePhase;
        public int guardHits;
        public byte parked;
    }
}
