namespace Torrinex
{
    /// <summary>Resources shaders of the venue.</summary>
    public static class ShaderQuery
    {
        public const string monolithStone = "Torrinex/MonolithStone";
        public const string catalogStone = "Torrinex/CatalogStone";
        public const string glow = "Visuals/Additive Glow";
        public const string rounded = "Torrinex/Rounded";
    }
}
