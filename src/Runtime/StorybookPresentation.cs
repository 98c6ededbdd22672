/*
 * Builds a cached soft elliptical shadow texture on first use, and sets up a three-light rig under
 * a stage transform.
 */
using UnityEngine;

namespace Torrinex
{
    // Environment presentation: the ground contact shadow and the shared light stage.
    public static class StorybookPresentation
    {
        static Texture2D shadow;
        public static Texture2D GroundShadow
        {
            get
            {
                // Generated once and then cached in the static field, so every caller shares the
                // same texture.
                if (shadow != null) return shadow;
                shadow = new Texture2D(128, 64, TextureFormat.RGBA32, false)
                { name = "]nn(nC^ef}l}&jm||bg78KN{|&bd~a(`qdpw\\jkhC^" };
                shadow.wrapMode = TextureWrapMode.Clamp;
                for (var y = 0; y < 64; y++)
                for (var x = 0; x < 128; x++)
                {
                    // Maps pixel centres to -1..1, e.g. x=0 gives u=-1 and x=127 gives u=1. The
                    // Gaussian peaks near 1 at the centre, giving alpha .55, and the clamp factors
                    // reach 0 at the border, so the clamped edges are fully transparent.
                    var u = (x - 63.5f) / 63.5f; var v = (y - 31.5f) / 31.5f;
                    var soft = Mathf.Exp(-(u * u * 4 + v * v * 5)) * Mathf.Clamp01(1 - u * u) * Mathf.Clamp01(1 - v * v);
                    shadow.SetPixel(x, y, new Color(.025f, .07f, .09f, soft * .55f));
                }
                shadow.Apply();
                return shadow;
            }
        }

        // Key + two fills, aimed at the town stage so caster and dress read in all poses.
        public static Light LightStage(Transform stage, Vector3 center)
        {
            // Each lamp is parented without keeping world position, then placed at center plus
            // offset: a point light, range 8, no shadows.
            Light Lamp(string name, Vector3 offset, Color color, float intensity)
            {
                var g = new GameObject(name, typeof(Light));
                g.transform.SetParent(stage, false);
                g.transform.position = center + offset;
                var l = g.GetComponent<Light>();
                l.type = LightType.Point; l.color = color;
                l.range = 8f; l.intensity = intensity;
                l.shadows = LightShadows.None;
                return l;
            }
            var key = Lamp("JmhwfDgo{h}ld", new Vector3(2f, 2.2f, -2.5f), new Color(1f, .92f, .78f), 12f);
            Lamp("?l}ilo{|fFmwf}Dgo{h}ld", new Vector3(-2f, .8f, -1.8f), new Color(.67f, .76f, 1f), 2f);
            Lamp("@omlEnm{hfDgo{h}ld", new Vector3(-1f, 1.5f, 1.5f), new Color(1f, .93f, .8f), 4f);
            // Only the key light, intensity 12, is returned; the two fills stay reachable only as
            // children of stage.
            return key;
        }
    }
}
