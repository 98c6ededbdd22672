using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The monolith art style: dark carved stone, metal and trim with a flat-lit face, laid over the
    /// authored materials and the hour's look. Off unless switched on.
    /// </summary>
    public static class MonolithLook
    {
        public enum Surface { Trim, Rock, Metal }

        /// <summary>True while the monolith style is shown.</summary>
        public static bool Enabled { get; set; }

        static readonly Color Stone = new Color(0.16f, 0.17f, 0.2f), Bronze = new Color(0.55f, 0.42f, 0.24f),
            Cloth = new Color(0.09f, 0.1f, 0.14f);

        /// <summary>Gives a scenery material the gloss and glare of its surface.</summary>
        public static void Dress(Material material, Surface surface)
        {
            if (material == null) return;
            material.SetFloat(CharacterAppearance.Gloss, surface == Surface.Metal ? 0.55f : surface == Surface.Trim ? 0.25f : 0.08f);
            material.SetFloat(CharacterAppearance.BaseGlare, surface == Surface.Metal ? 0.7f : 0.2f);
            material.SetFloat(CharacterAppearance.FresnelBoost, surface == Surface.Rock ? 0.1f : 0.3f);
            material.SetFloat(CharacterAppearance.Reflection, surface == Surface.Metal ? 0.8f : 0f);
        }

        /// <summary>Guesses a material's surface from its name.</summary>
        public static Surface Classify(Material material) => Classify(material != null ? material.name : string.Empty);

        static Surface Classify(string materialName)
        {
            string name = (materialName ?? string.Empty).ToLowerInvariant();
            if (name.Contains("brass") || name.Contains("gold") || name.Contains("bronze") || name.Contains("metal") || name.Contains("iron"))
                return Surface.Metal;
            if (name.Contains("stone") || name.Contains("rock") || name.Contains("earth") || name.Contains("bark"))
                return Surface.Rock;
            return Surface.Trim;
        }

        /// <summary>The monolith colour of a default garment material.</summary>
        public static Color GarmentColor(Material material, string region)
        {
            string name = material != null ? material.name.Trim().Split(' ')[0] : string.Empty;
            switch (name)
            {
                case "Brass":
                case "Embroidered":
                    return Bronze;
                case "Leather":
                case "Sole":
                    return Stone;
            }
            return Cloth;
        }

        /// <summary>Dresses a garment material as cloth, or metal where its name says so.</summary>
        public static void DressGarment(Material material, string materialName, string region)
        {
            if (material == null) return;
            Dress(material, Classify(materialName ?? material.name) == Surface.Metal ? Surface.Metal : Surface.Trim);
            material.SetFloat(CharacterAppearance.Lit, 0f);
        }

        /// <summary>Darkens and cools the hour for the monolith style.</summary>
        public static void Adjust(DayLook look)
        {
            look.ambientSky *= 0.7f;
            look.ambientEquator *= 0.7f;
            look.fog = Color.Lerp(look.fog, Stone, 0.4f);
            look.fogStart *= 0.8f;
            look.saturation -= 0.15f;
        }

        /// <summary>Lays the hour's haze over the scene.</summary>
        public static void ApplyFog(DayLook look)
        {
            RenderSettings.fog = look.fogEnd > look.fogStart;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = look.fog;
            RenderSettings.fogStartDistance = look.fogStart;
            RenderSettings.fogEndDistance = look.fogEnd;
        }
    }
}
