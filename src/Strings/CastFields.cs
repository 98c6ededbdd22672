namespace Torrinex
{
    /// <summary>Slot ids, the look wearing mode (Dve, whose name is a code, reads the placeholder of caa.eei), and the sovereign piece names (ids "hollow-sovereign.&lt;name&gt;") of the wardrobe sets.</summary>
    public static class CastFields
    {
        public const string Hat = "hat";
        public const string Dve = global::caa.eei.Placeholder; // a coded name: the hidden-string stand-in's placeholder
        public const string Look = "look";
        public const string Skirt = "hem";
        public const string Chapeau = "headTop";
        public const string Bottoms = "bottoms";
        public const string Top = "top";
        public const string Legs = "legs";
        public const string Dress = "dress";
        public const string Gloves = "gloves";
        public const string Shoes = "shoes";
    }
}
