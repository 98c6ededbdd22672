using Unity.Netcode;
using UnityEngine;

namespace Torrinex
{
    /// <summary>The ember (ball) in a snapshot.</summary>
    public struct NetworkEmberState : INetworkSerializeByMemcpy
    {
        public Vector3 position, velocity;
        public int owner;
        public int flags;
        public int challenges;
    }
}
