using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One of the court's 24 flourish pulse rings in a visual frame.</summary>
    [Serializable]
    public struct ReplayPulse
    {
        public int id;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public Color color;
    }
}
