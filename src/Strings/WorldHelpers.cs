using UnityEngine;

namespace Torrinex
{
    public static partial class WorldHelpers
    {
        /// <summary>Property ids of the venue's stone shaders (and the global bounce colour's name).</summary>
        public static class Names
        {
            /// <summary>A name: the venue hashes it itself.</summary>
            public const string BounceColorId = "_TorrinexBounce";
            public static readonly int FillLightId = Shader.PropertyToID("_FillLight");
            public static readonly int UnposedTintId = Shader.PropertyToID("_UnposedTint");
            public static readonly int ShadowStrengthId = Shader.PropertyToID("_ShadowStrength");
            public static readonly int ShadowId = Shader.PropertyToID("_Shadow");
            public static readonly int MossId = Shader.PropertyToID("_Moss");
            public static readonly int TilingDetailId = Shader.PropertyToID("_TilingDetail");
        }
    }
}
