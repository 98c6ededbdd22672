using UnityEngine;

namespace Torrinex
{
    /// A hoop trial's backboard: an ember striking its face (from the front) loses its spin and
    /// most of its speed, so a shot off the board drops toward the hoop.
    public sealed class AbsorbingBackboard : MonoBehaviour
    {
        public float retainedSpeed = 0.35f;
        public float maximumExitSpeed = 8f;
    }
}
