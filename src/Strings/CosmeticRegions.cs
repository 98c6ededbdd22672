namespace Torrinex
{
    /// <summary>Region, marker and Resources names of the reference wardrobe's body assets.</summary>
    public static class CosmeticRegions
    {
        public static readonly string Torso = global::caa.eei.BAS();
        public const string Body = "Body";
        public static readonly string HeadWear = global::caa.eei.Bbc();
        public const string ScarfEnd = "ScarfEnd";
        public const string Hands = "Hands";
        public static readonly string Face = global::caa.eei.Brf();
        public static readonly string Head = global::caa.eei.bfJ();
        public const string Class = "Eye";
        public const string HandMarker = "HandMarker";
        public const string HangingPiece = "HangingPiece";
        public const string LooseAttachment = "LooseAttachment";
        public const string Attachment = "Attachment";
        public const string Attached = "Attached";
        public const string TailTip = "TailTip";
        public const string ImplementSocket = "ImplementSocket";
        public const string Presentation = "WardrobePresentation";
        public const string Charm = "Mark";
        public const string Paired = "_";
        public const string BodyPath = "Wardrobe/Bodies/";
        public const string Garment = "Wardrobe/Garments/";
        public const string Outfit = "Wardrobe/Outfit";
        public const string ReadinessAsset = "Wardrobe/Bodies/Reference";
    }
}
