namespace Torrinex
{
    /// <summary>Shader, material and property names of the reference wardrobe's faces and garments.</summary>
    public static class CharacterAppearance
    {
        public const string FaceShader = "Torrinex/VelvetFace";
        public const string BodyGarmentShader = "Torrinex/BodyGarment";
        public const string OpaqueGarmentShader = "Torrinex/OpaqueGarment";
        public const string LegacyOpaqueShader = "Torrinex/CelGarment";
        public const string PhysicallyShader = "Universal Render Pipeline/Lit";
        public const string FaceMaterial = "Face";
        public const string EyeMaterial = "LivingEyes";
        public const string VelvetFaceMaterial = "VelvetFace";
        public const string PaintPrefix = "Paint";
        public const string ColorProperty = "_BaseColor";
        public const string EyeEffect = "_EyeEffect";
        public const string EyeTint = "_EyeTint";
        public const string Lit = "_Lit";
        public const string Key = "_KeyDirection";
        public const string Highlight = "_HighlightColor";
        public const string CourtyardEnabled = "_Courtyard";
        public const string CorruptionEnabled = "_Corruption";
        public const string OverlayEnabled = "_Overlay";
        public const string Gloss = "_Gloss";
        public const string BaseGlare = "_BaseGlare";
        public const string FresnelBoost = "_FresnelBoost";
        public const string Reflection = "_Reflection";
        public const string VolumeKind = "_VolumeKind";
    }
}
