/*
 * Assembles a small model for an Oddment out of primitives and generated meshes, choosing the
 * shape from item.recipe and falling back to a default model for unknown recipes. Every material
 * is created through Mat and added to an OddmentMaterials component on the root. The root also
 * gets a slot ring, an OddmentMotion chosen by item.variation, and a fixed rotation, scale and
 * layer.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Torrinex
{
    public static class CollectorVisual
    {
        /// <summary>
        /// Carries the root, the material owner and the shared cream and dark materials through the
        /// helpers by ref. owner must be set before any Mat call.
        /// </summary>
        private struct Materials
        {
            public OddmentMaterials owner;
            public Transform root;
            public Material cream;
            public Material dark;
        }

        public static GameObject Build(Oddment item, Transform parent)
        {
            Materials m = default;

            m.root = ShapeKit.Socket(item.title, parent, Vector3.zero);
            m.owner = m.root.gameObject.AddComponent<OddmentMaterials>();

            Material colour = Mat(item.color, 0.65f, ref m);
            // dark and cream are set before the switch because Gem and Eye read them from the
            // struct.
            m.dark = Mat("303450", 0f, ref m); m.cream = Mat("FFF2D6", 0f, ref m);
            Material bright = Mat("D66CB8", 0f, ref m), blue = Mat("8FA8DC", 0f, ref m);

            switch (item.recipe)
            {
                case CollectorRecipes.Scepter: // curved rod with a gem and a facet
                    var rod = new List<Vector3>(); var idx = new List<int>();

                    // Builds a tube along an elliptical arc from 65° to 295°, using 49 rings of 16
                    // vertices each. The tube radius rr tapers from .001 at both ends to .05 in
                    // the middle, and depth is flattened to 70%.
                    for (int i = 0; i <= 48; i++)
                    {
                        float t = i / 48f, th = Mathf.Lerp(65f, 295f, t) * Mathf.Deg2Rad;
                        float rr = 0.001f + Mathf.Sin(t * Mathf.PI) * 0.049f;

                        for (int j = 0; j < 16; j++)
                        {
                            float p = j * Mathf.PI * 2f / 16f, rim = Mathf.Cos(p) * rr;
                            rod.Add(new Vector3(Mathf.Cos(th) * (0.12f + rim), Mathf.Sin(th) * (0.14f + rim), Mathf.Sin(p) * rr * 0.7f));
                        }
                    }

                    for (int i = 0; i < 48; i++)
                    {
                        for (int j = 0; j < 16; j++)
                        {
                            // Joins ring i to ring i+1 with two triangles per quad. The % 16 wraps
                            // the last vertex of a ring back to its first, which closes the tube.
                            // That gives 48 × 16 × 2 = 1536 triangles.
                            int a = i * 16 + j, b = i * 16 + (j + 1) % 16, c = a + 16, d = b + 16;
                            idx.AddRange(new[] { a, c, b, b, c, d });
                        }
                    }

                    ShapeKit.MeshObject("Handle", m.root, Vector3.zero, rod, idx, colour);
                    Gem("MoonGem", new Vector3(-0.12f, 0.01f, -0.035f), new Vector3(0.068f, 0.058f, 0.026f), bright, ref m);
                    Gem("GemFacet", new Vector3(-0.12f, -0.004f, -0.052f), new Vector3(0.025f, 0.026f, 0.012f), m.dark, ref m);

                    break;
                case CollectorRecipes.Bloom: // stem, center, three rings, five petals, three berries
                    ShapeKit.Frustum("Stem", m.root, Vector3.down * 0.17f, 0.125f, 0.125f, 0.035f, colour, 24);
                    ShapeKit.Frustum("Flower center", m.root, Vector3.up * 0.15f, 0.055f, 0.06f, 0.065f, colour, 16);

                    for (int i = 0; i < 3; i++)
                    {
                        // Three copies of the same ring, turned 0°, 60° and 120° about Y.
                        var ring = ShapeKit.RingMesh("OutlineSlot", m.root, Vector3.zero, 0.16f, 0.009f, colour, 48);

                        ring.transform.localScale = new Vector3(0.85f, 1.05f, 1f);
                        ring.transform.localRotation = Quaternion.Euler(0f, i * 60f, 0f);
                    }

                    for (int i = 0; i < 5; i++)
                    {
                        // Spreads five spheres 0.043 apart in x. Their height varies with
                        // Mathf.Sin(i), where i is taken in radians.
                        Gem("Vein", new Vector3((i - 2) * 0.043f, 0.018f + Mathf.Sin(i) * 0.025f, 0f), new Vector3(0.09f, 0.085f, 0.1f), bright, ref m);
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        Gem("GemFacet", new Vector3((i - 1) * 0.055f, -0.085f, -0.015f), new Vector3(0.016f, 0.038f, 0.016f), m.cream, ref m);
                    }

                    break;
                case CollectorRecipes.Kite: // body, face, two wings with eyes and tips, beacon
                    Gem("Head", Vector3.zero, new Vector3(0.25f, 0.22f, 0.18f), blue, ref m);
                    Gem("TinyFace", new Vector3(0f, -0.015f, -0.079f), new Vector3(0.15f, 0.145f, 0.035f), m.cream, ref m);

                    // Runs once for side -1 and once for side 1, mirroring the wing, the eye and
                    // the tip.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Gem("Wing", new Vector3(side * 0.076f, 0.096f, -0.035f), Vector3.one * 0.09f, blue, ref m);
                        Eye(side * 0.076f, 0.102f, -0.078f, ref m);
                        Gem("WingTip", new Vector3(side * 0.11f, -0.095f, -0.03f), new Vector3(0.09f, 0.04f, 0.12f), blue, ref m);
                    }

                    ShapeKit.Frustum("BeaconBase", m.root, Vector3.up * 0.13f, 0.07f, 0.07f, 0.04f, colour, 16);

                    for (int i = 0; i < 5; i++)
                    {
                        float a = i * Mathf.PI * 2f / 5f;
                        var p = new Vector3(Mathf.Cos(a) * 0.06f, 0.17f, Mathf.Sin(a) * 0.06f);
                        // Five cones with a top radius of 0, placed every 72° on a 0.06 circle
                        // above the beacon base.
                        ShapeKit.Frustum("Star", m.root, p, 0.022f, 0f, 0.065f, colour, 6);
                    }
                    break;
                case CollectorRecipes.Narwhal: // body, hump, face, bubbles
                    ShapeKit.Frustum("Body", m.root, Vector3.down * 0.14f, 0.11f, 0.095f, 0.2f, m.cream, 20);
                    Gem("Hump", new Vector3(0f, 0.095f, 0f), new Vector3(0.35f, 0.15f, 0.3f), colour, ref m);
                    ShapeKit.Box("TinyFace", m.root, new Vector3(0f, -0.075f, -0.1f), new Vector3(0.06f, 0.12f, 0.025f), m.dark, false);

                    for (int i = 0; i < 6; i++)
                    {
                        // Six bubbles placed every 60° on an ellipse with radii 0.1 in x and 0.085
                        // in z.
                        float a = i * Mathf.PI / 3f;
                        Gem("Bubble", new Vector3(Mathf.Cos(a) * 0.1f, 0.152f, Mathf.Sin(a) * 0.085f), new Vector3(0.038f, 0.012f, 0.035f), m.cream, ref m);
                    }

                    break;
                default: // base, crown, four wands and a center jewel
                    ShapeKit.Frustum("Base", m.root, Vector3.down * 0.15f, 0.115f, 0.115f, 0.04f, colour, 8);
                    ShapeKit.Frustum("Crown", m.root, Vector3.up * 0.1f, 0.14f, 0.04f, 0.08f, colour, 8);

                    // Places the four wands at the corners (±0.075, ±0.075).
                    for (int x = -1; x <= 1; x += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            ShapeKit.Box("SideWand", m.root, new Vector3(x * 0.075f, 0f, z * 0.075f), new Vector3(0.015f, 0.26f, 0.015f), colour, false);
                        }
                    }

                    Gem("CenterJewel", Vector3.zero, new Vector3(0.07f, 0.16f, 0.07f), m.cream, ref m);
                    break;
            }

            // Added for every recipe, after the switch.
            ShapeKit.RingMesh("SlotEdge", m.root, new Vector3(0.065f, 0.155f, 0f), 0.027f, 0.009f, colour, 24);
            var motion = m.root.gameObject.AddComponent<OddmentMotion>();

            // variation 1 gives Rise and 2 gives Turn. Any other value gives Float.
            motion.kind = item.variation == 1 ? OddmentMotion.Kind.Rise : item.variation == 2 ? OddmentMotion.Kind.Turn : OddmentMotion.Kind.Float;
            motion.amplitude = 4f;
            motion.speed = 0.7f;

            m.root.localRotation = Quaternion.Euler(0f, 180f, 0f);
            m.root.localScale = Vector3.one * 0.65f;
            ShapeKit.Layer(m.root.gameObject, 2);
            return m.root.gameObject;
        }

        private static Material Mat(string hex, float metal, ref Materials m)
        {
            // The return value of TryParseHtmlString is not checked.
            ColorUtility.TryParseHtmlString("#" + hex, out Color c);

            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));

            material.SetColor("_BaseColor", c);
            material.SetFloat("_Metallic", metal);
            material.SetFloat("_Smoothness", 0.42f);
            material.SetFloat("_Cutoff", 0f);
            m.owner.materials.Add(material);
            return material;
        }

        private static GameObject Gem(string name, Vector3 p, Vector3 scale, Material mat, ref Materials m)
        {
            // Gem shapes are unit spheres scaled per axis, so the scale values are the diameters
            // along each axis.
            return ShapeKit.Primitive(name, PrimitiveType.Sphere, m.root, p, scale, mat, false);
        }

        private static void Eye(float x, float y, float z, ref Materials m)
        {
            Gem("EyeWhite", new Vector3(x, y, z), new Vector3(0.055f, 0.065f, 0.025f), m.cream, ref m);
            // The pupil sits 0.014 toward -z, just past the eye white's half-depth of 0.0125, so
            // it shows in front.
            Gem("Pupil", new Vector3(x, y, z - 0.014f), new Vector3(0.025f, 0.038f, 0.015f), m.dark, ref m);
        }
    }
}
