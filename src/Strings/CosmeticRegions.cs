namespace Torrinex
{
    /// <summary>Region, marker and Resources names of the reference wardrobe's body assets.</summary>
    public static class CosmeticRegions
    {
        public const string Torso = "BirdBody";
        public const string Body = "Body";
        public const string HeadWear = "HeadWear";
        public const string ScarfEnd = "ScarfEnd";
        public const string Hands = "Hands";
        public const string Face = "Face";
        public const string Head = "Head";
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
