using UnityEngine;

namespace Torrinex
{
    /// The colour property the trial rooms' materials are tinted through.
    public static class TrialMaterials
    {
        public static readonly int ColorProperty = Shader.PropertyToID("_BaseColor");
    }
}
