namespace Torrinex
{
    /// <summary>The Syrinor mesh module that ships with the game: one textured triangle in the flat part format,
    /// its texture read from the module's "tex" file.</summary>
    public static class BundledSyrinor
    {
        public const string Text = "{\"parts\":[{\"name\":\"cast\",\"texture\":\"tex\","
            + "\"positions\":[0,0,0,0.1,0,0,0,0.1,0],\"normals\":[0,0,1,0,0,1,0,0,1],\"uvs\":[0,0,1,0,0,1],"
            + "\"color\":[1,1,1,1],\"triangles\":[0,1,2],\"smoothness\":0.5,\"metallic\":0}]}";
    }

    public static class PolyPal
    {
        public static class ReferenceCompatibility
        {
            /// <summary>The mesh module's file name in a cast package, as the packages write it.</summary>
            public static string Identity => caa.eei.ari();
        }
    }

    public static class EquippedChant
    {
        /// <summary>The equipped chant kept for offline play.</summary>
        public const string OfflineFileName = "equipped-chant.json";
    }

    public static class CharacterProfileStore
    {
        public const string FileName = "character-profile.json";
    }
}
