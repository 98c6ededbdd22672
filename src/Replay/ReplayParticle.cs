using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One captured particle, matched between visual frames by its seed. `rotation` is
    /// Euler degrees; the position is relative to the court origin.</summary>
    [Serializable]
    public struct ReplayParticle
    {
        public uint seed;
        public Vector3 position;
        public Vector3 rotation;
        public Vector3 size;
        public Color color;
    }
}
