using UnityEngine;

namespace Torrinex {
    // Three-D name labels. The one detail worth keeping is the material: TextMesh's default quad isn't
    // depth-tested, so a label marking a stone would float through any geometry closer to the camera than that stone.
    public static class WorldText {
        /// <summary>
        /// Cached across calls and loaded on first use. A failed load leaves it null, so the next
        /// call tries again.
        /// </summary>
        static Shader shader;

        public static TextMesh Make(GameObject go, string label, float characterSize, Color color) {
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.text = label;
            tm.characterSize = characterSize;
            tm.fontSize = 48;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = color;
            DepthTested(tm);
            return tm;
        }

        public static void DepthTested(TextMesh text) {
            if (shader == null) {
                shader = Resources.Load<Shader>(Strings.Get("hana_collector_9680467e"));
            }
            // The label's own font when it has one, Unity's built-in one otherwise.
            Font font = text.font != null ? text.font : Resources.GetBuiltinResource<Font>(Strings.Get("hana_collector_05d2511d"));
            // When the shader or the font's material is missing, the label keeps TextMesh's
            // default material, which is not depth-tested.
            if (shader == null || font == null || font.material == null) {
                return;
            }
            text.font = font;
            MeshRenderer mr = text.GetComponent<MeshRenderer>();
            // Each label gets its own material instance, named after its font and textured from
            // the font's current atlas.
            Material material = new Material(shader) {
                name = Strings.Get("hana_collector_58c1f704") + font.name + Strings.Get("hana_collector_3fb93e02"),
                mainTexture = font.material.mainTexture
            };
            // A dynamic font's atlas is rebuilt as new glyphs are requested; the material follows the new
            // texture so the label's quads don't show blank.
            System.Action<Font> upkeep = rebuilt => {
                // Only rebuilds of this label's own font touch this material.
                if (rebuilt == font && material != null) {
                    material.mainTexture = font.material.mainTexture;
                }
            };
            mr.sharedMaterial = material;
            Font.textureRebuilt += upkeep;
        }
    }
}
