namespace Torrinex
{
    /// <summary>Catalog slot ids the reference wardrobe dresses.</summary>
    public static class CosmeticSlots
    {
        public const string Headwear = "hat";
        public const string Scarf = "cloak";
        public const string Mount = "mascot";
        public const string Necklace = "collar";
        public const string Charm = "charm";
        public const string Instrument = "wand";
        public const string Magic = "trail";
        public const string Outfit = "fullLook";
    }
}
