/*
 * Holds the wizard's fixed colours and maps a material name, and for embroidery its region, to the
 * colour to use. RegionColor matches on the first space-separated word of the trimmed name and
 * falls back to the authored colour when no case applies.
 */
using UnityEngine;

namespace Torrinex
{
    public static class WizardPalette
    {
        /// <summary>The colour property of the palette materials.</summary>
        public const string Color = CharacterAppearance.ColorProperty;
        public static readonly Color Indigo = new(72f / 255f, 85f / 255f, 132f / 255f);
        public static readonly Color IndigoLight = new(103f / 255f, 118f / 255f, 160f / 255f);
        public static readonly Color Cream = new(234f / 255f, 220f / 255f, 181f / 255f);
        public static readonly Color EmberScarf = new(214f / 255f, 106f / 255f, 44f / 255f);
        public static readonly Color EyeEmber = new(1f, 0.52f, 0.16f);
        public static readonly Color Gold = new(214f / 255f, 166f / 255f, 77f / 255f);
        public static readonly Color Leather = new(100f / 255f, 87f / 255f, 74f / 255f);
        public static readonly Color Sole = new(65f / 255f, 61f / 255f, 56f / 255f);
        public static readonly Color ShadowSkin = new(0.2f, 0.28f, 0.36f);

        public static Color RegionColor(string name, string region, Color authored)
        {
            // Buckles are matched by prefix on the untrimmed name, since their first word, Belt,
            // has no case below.
            if (name.StartsWith("Belt Buckle"))
                return Indigo;

            // For example "Brass Clasp" yields "Brass" and so Gold; the match is case-sensitive.
            var material = name.Trim().Split(' ')[0];
            switch (material)
            {
                case "Indigo":
                    return IndigoLight;
                case "Cream":
                    // Cream-named parts get this fixed colour, not the Cream constant.
                    return new Color32(48, 58, 82, 255);
                case "Embroidered":
                    // The stitch interior speaks its scarf's language.
                    return region == "scarf" ? EmberScarf : Gold;
                case "Brass":
                    return Gold;
                case "Leather":
                    return Leather;
                case "Sole":
                    return Sole;
            }
            return authored;
        }
    }
}
