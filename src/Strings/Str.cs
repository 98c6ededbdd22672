namespace Torrinex
{
    /// <summary>Ids and equip-rule notices of the wardrobe sets.</summary>
    public static class Str
    {
        public static class Accessory
        {
            public const string Slot = "charm";
        }
        public static class Common
        {
            public const string Item = "another charm";
            public const string Other = "other charms";
        }
        public static class Ids
        {
            public const string WitchNight = "outfit.witch-night";
            public const string Outfit1 = "outfit.skirt-robes";
            public const string Outfit2 = "outfit.pantsuit";
            public const string Posy = "outfit.posy";
            public const string Skirt = "skirt";
            public const string SovereignHat = "hollow-sovereign.hat"; // = SpecialEntitlements.SovereignHat
        }
        public static class Outfits
        {
            public const string Pirate = "outfit.pirate-cutlass";
        }
        public static class LookWardrobe
        {
            public const string Looks = "hollow-sovereign";
        }
        public static class WardrobeShop
        {
            public const string Recipe = "wardrobe.pantsuit-piece";
            public const string Pants = "wardrobe.pants";
            public const string RecipeConflict = "This piece can't be worn with the pants.";
        }
        public static class Wardrobe
        {
            public const string Outfit1 = "outfit.long-skirt";
            public const string NeedsSkirt = "This piece needs an outfit without a skirt.";
            public const string NeedsPantsuit = "This piece is worn only with the Witch Night pantsuit.";
            public const string NoCutlassWithSkirt = "The cutlass can't be worn with the skirt robes.";
            public const string NoCutlassWithPantsuit = "The cutlass can't be worn with the pantsuit.";
            public const string CannotWear = "This piece can't be worn with the current outfit.";
            public const string CannotWithItem = "This outfit can't be worn with a piece you're wearing.";
            public const string BothPantsuits = "Both pantsuit pieces can't be worn at once.";
            public const string NotOwned = "You don't own this item.";
            public const string MissingSetPieces = "Some pieces of this outfit are missing.";
            public const string MissingSovereignPieces = "Some sovereign pieces are missing.";
            public const string MaxCharms = "You can wear up to ";
            public const string MaxCharmsEnd = " charms.";
            public const string AvoidSlot = "Also wearing ";
            public const string BothSlot = " in the charm slot.";
        }
    }
}
