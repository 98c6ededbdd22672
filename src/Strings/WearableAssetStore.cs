namespace Torrinex
{
    /// <summary>Wearable recipe kinds, strand materials, the portable host and the slots a wearable may sit in.</summary>
    public static class WearableAssetStore
    {
        public const string Sash = "sash";
        public const string Pendant = "pendant";
        public const string Ribbon = "ribbon";
        public const string Hanger = "hanger";
        public const string Soft = "soft";
        public const string Woven = "woven";
        /// <summary>The anchor a wearable part must use (the collection's default anchor).</summary>
        public const string Bone = "head";
        public const string Body = "body";
        public const string AccessoryBack = "cloak";
        public const string AccessoryTail = "tail";
        public const string AccessoryHat = "hat";
        public const string AccessoryNeck = "collar";
    }
}
