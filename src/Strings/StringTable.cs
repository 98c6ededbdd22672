namespace Torrinex
{
    /// <summary>Bundled qualification bodies, slots and formats of the wardrobe fit standards.</summary>
    public static class StringTable
    {
        public static string BareBody() => "body.bare";
        public static string BodyO() => "body.o";
        public static string BodyGB() => "body.gb";
        public static string BodyGF() => "body.gf";
        public static string BodyGVB() => "body.gvb";
        public static string ChildBody() => "body.child";
        public static string OutfitSlot() => "fullLook";
        public static string Head() => "hat";
        public static string Accessory() => "charm";
        public static string HeadSlot() => "headTop";
        public static string Bare() => "bare";
        public static string HeadRequiresBareError() => "Collection head piece requires the bare wearing mode";
        public static string HeadSeparateError() => "Collection head piece must be qualified on its own";
    }
}
