/*
 * Builds the castle hall approach and the home stage from blocks, frustums and generated meshes,
 * each parented under a socket transform, and lazily creates the kingdom materials. HallEntrance
 * lays out walls, paving, arches, niches and lamps through Block and the helpers HallArch,
 * HallDiamond and HallLamp. It then adds a quad hanging with its own sprite-sheet material.
 * BuildHomeStage builds the near court under a half-scale child socket and the far field directly
 * under the stage socket, switching several props and materials on MonolithLook.Enabled. Every
 * material made here with new Material is added to owned, and Lit also hands each mesh it
 * generates to a GeneratedMeshCleanup component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class CourtCraft : MonoBehaviour
    {
        // -------------------- The hall --------------------

        /// <summary>
        /// The castle approach: the gatehouse range and its arch, the paved
        /// path and forecourt, the courtier chambers with their vaults and
        /// niches, the floor lines, the lamps and the animated wall hanging.
        /// </summary>
        private void HallEntrance(Transform root, Material paving, Material stone, Material trim, Material shaded, Material wall, Material bronze)
        {
            // Every part hangs under one socket at the root's origin, so all coordinates below are
            // in the root's local space.
            Transform spur = ShapeKit.Socket("Castle approach", root, Vector3.zero);
            Block(spur, "Castle masonry west range", new Vector3(-11.65f, 18f, -22f), new Vector3(14.9f, 36f, 1.2f), wall, false);
            Block(spur, "Castle masonry east range", new Vector3(8.1f, 18f, -22f), new Vector3(7.8f, 36f, 1.2f), wall, false);
            Block(spur, "Castle gateway head", new Vector3(0f, 23f, -22f), new Vector3(8.4f, 26f, 1.2f), wall, false);
            // Two jambs at x = ±4.2 frame the gateway. The arch at the next step uses the same
            // half-span of 4.2 and springs at y = 5.2, the jambs' height, so the ring and jambs
            // meet.
            foreach (float gx in new[] { -4.2f, 4.2f })
            {
                Block(spur, "Portcullis dressed jamb", new Vector3(gx, 2.6f, -21.8f), new Vector3(0.75f, 5.2f, 1.8f), stone, true);
                Block(spur, "Portcullis white stone plinth", new Vector3(gx, 0.4f, -21.8f), new Vector3(1.1f, 0.8f, 2.05f), trim, true);
            }
            // With infill true, the gateway's spandrels are closed up to the ring's top at the
            // crown, 4.8 + 0.65 = 5.45 above the springing. The 1.8 depth matches the jambs.
            HallArch(spur, new Vector3(0f, 5.2f, -21.8f), 4.2f, 4.8f, 0.65f, 1.8f, 0f, stone, true);
            Block(spur, "White-stone courtyard path", new Vector3(0f, -0.5f, -28f), new Vector3(8.4f, 1f, 16f), paving, false);
            Block(spur, "White-stone forecourt apron", new Vector3(-6.9f, -0.5f, -32f), new Vector3(30.6f, 1f, 8f), paving, false);
            Block(spur, "Courtier chamber east wall", new Vector3(4.8f, 5f, -25f), new Vector3(1.2f, 10f, 6f), wall, false);
            Block(spur, "Courtier chamber west wall", new Vector3(-4.8f, 5f, -25f), new Vector3(1.2f, 10f, 6f), wall, false);
            Block(spur, "Courtier chamber north wall", new Vector3(-13.2f, 5f, -28f), new Vector3(18f, 10f, 1.2f), wall, false);
            Block(spur, "Courtier chamber south wall", new Vector3(6.6f, 5f, -28f), new Vector3(4.8f, 10f, 1.2f), wall, false);
            Block(spur, "West chamber east wall", new Vector3(9f, 5f, -32.3f), new Vector3(1.2f, 10f, 8.6f), wall, false);
            Block(spur, "West chamber north wall", new Vector3(-6.6f, 5f, -36.6f), new Vector3(32.4f, 10f, 1.2f), wall, false);
            Block(spur, "Courtier chamber barrel vault", new Vector3(0f, 10.5f, -27f), new Vector3(9.6f, 1f, 10f), wall, false);
            Block(spur, "West chamber vault", new Vector3(-6.6f, 10.5f, -32f), new Vector3(32.4f, 1f, 9.2f), wall, false);
            // The loop runs once, for z = -25: a pair of jambs at x = ±4.05 carries an arch of the
            // same half-span and the same 0.6 depth.
            foreach (float z in new[] { -25f })
            {
                foreach (float lx in new[] { -4.05f, 4.05f })
                {
                    Block(spur, "Vault transverse jamb", new Vector3(lx, 2.6f, z), new Vector3(0.4f, 5.2f, 0.6f), shaded, false);
                }
                HallArch(spur, new Vector3(0f, 5.2f, z), 4.05f, 4.6f, 0.3f, 0.6f, 0f, shaded);
            }
            // Each niche arch is yawed 90° so its span runs along z, centred on z = -32.3. With a
            // half-span of 3.5 its springings land at -32.3 ± 3.5 = -28.8 and -35.8, exactly where
            // the inner loop puts the jambs. Only the arch at x = -21 gets infill.
            foreach (float x in new[] { -9f, -16f, -21f })
            {
                foreach (float z in new[] { -28.8f, -35.8f })
                {
                    Block(spur, "Niche jamb", new Vector3(x, 2.6f, z), new Vector3(0.7f, 5.2f, 0.7f), stone, false);
                }
                HallArch(spur, new Vector3(x, 5.2f, -32.3f), 3.5f, 4.6f, 0.35f, 0.7f, 90f, stone, x == -21f);
            }
            // These lines are 0.014 high and centred at y = 0.007, so they span 0 to 0.014 on the
            // paving's top face. The lozenge below sits at 0.009 with a 0.012 height.
            foreach (float lx in new[] { -2.7f, 2.7f })
            {
                Block(spur, "Castle courtier path line", new Vector3(lx, 0.007f, -24f), new Vector3(0.18f, 0.014f, 10f), trim, false);
            }
            foreach (float z in new[] { -30f, -34.6f })
            {
                Block(spur, "Castle stringcourse line", new Vector3(-10f, 0.007f, z), new Vector3(21f, 0.014f, 0.18f), trim, false);
            }
            // The lozenge is centred at x = 0 on the niche row's z = -32.3, with 2.7 from its
            // centre to each point.
            HallDiamond(spur, new Vector3(0f, 0.009f, -32.3f), 2.7f, 2.7f, 0.18f, trim);
            // This small arch springs at y = 1.6 and reaches its inner crown at 1.6 + 2.6 = 4.2.
            // It frames the doorway block set just in front of the far wall.
            HallArch(spur, new Vector3(0f, 1.6f, -35.92f), 1.1f, 2.6f, 0.23f, 0.22f, 0f, stone);
            Block(spur, "Cadw castellan doorway", new Vector3(0f, 2f, -35.84f), new Vector3(1.6f, 2.8f, 0.12f), shaded, false);
            Block(spur, "Lofod lampwell", new Vector3(0f, 1.5f, -35.5f), new Vector3(0.7f, 0.17f, 0.7f), bronze, false);
            // The six-sided flame stands between the lampwell at y = 1.5 and its cap at 2.23. It
            // uses the shared WarmGlow material, not a copy.
            ShapeKit.Frustum("Braith lamp flame", spur, new Vector3(0f, 1.6f, -35.5f), 0.25f, 0.18f, 0.6f, WarmGlow, 6);
            Block(spur, "Lofod lampwell cap", new Vector3(0f, 2.23f, -35.5f), new Vector3(0.65f, 0.16f, 0.65f), bronze, false);
            // Both the position and the target are local to spur, and HallLamp converts the target
            // for LookAt. Neither lamp casts shadows.
            HallLamp(spur, "Yma gatehouse lamp", new Vector3(0f, 3f, -35f), new Vector3(0f, 0f, -30f), 105f, 3f, 10f, new Color(1f, 0.72f, 0.38f), false);
            HallLamp(spur, "Llys chamber lamp", new Vector3(-22f, 4f, -32f), new Vector3(-7f, 1f, -32f), 85f, 5f, 23f, new Color(0.73f, 0.85f, 1f), false);
            Block(spur, "Gatehouse prince's hall pavement", new Vector3(-25f, -0.5f, -32f), new Vector3(10f, 1f, 9f), paving, false);

            // The hanging is a quad with a sprite-sheet panel material.
            GameObject tapestry = GameObject.CreatePrimitive(PrimitiveType.Quad);
            tapestry.name = "Arberth allegory hanging";
            // The collider that CreatePrimitive adds is destroyed, so the hanging is visual only.
            // Destroy takes effect at the end of the frame.
            Destroy(tapestry.GetComponent<Collider>());
            // Because worldPositionStays is false, the local position, rotation and scale that
            // follow are read in spur's space. The -90° yaw turns the 12 × 16 quad so its plane
            // runs along z.
            tapestry.transform.SetParent(spur, false);
            tapestry.transform.localPosition = new Vector3(-29f, 6f, -32f);
            tapestry.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            tapestry.transform.localScale = new Vector3(12f, 16f, 1f);
            // The shader and texture are loaded from Resources by path. A new material is made on
            // each call and recorded in owned.
            Material tapestryMaterial = new Material(Resources.Load<Shader>("RagdollMotes/SpriteSheetPanel_URP_Target"))
            {
                name = "Home hall tapestry"
            };
            tapestryMaterial.mainTexture = Resources.Load<Texture2D>("RagdollMotes/Spritesheet");
            owned.Add(tapestryMaterial);
            tapestry.GetComponent<Renderer>().sharedMaterial = tapestryMaterial;
        }

        /// <summary>
        /// Creates a spot light under root, with both at and target given in root's local space.
        /// The light is placed locally, then aimed with LookAt at the target transformed to world
        /// space, so root's own rotation and scale carry over. The inner cone is 65% of the outer,
        /// so 105° gives 68.25°. Shadows are soft when requested and off otherwise.
        /// </summary>
        private void HallLamp(Transform root, string name, Vector3 at, Vector3 target,
            float angle, float intensity, float range, Color color, bool shadows)
        {
            Light lamp = new GameObject(name).AddComponent<Light>();
            lamp.transform.SetParent(root, false);
            lamp.transform.localPosition = at;
            lamp.transform.LookAt(root.TransformPoint(target));
            lamp.type = LightType.Spot;
            lamp.spotAngle = angle;
            lamp.innerSpotAngle = angle * 0.65f;
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.color = color;
            lamp.shadows = shadows ? LightShadows.Soft : LightShadows.None;
        }

        /// <summary>
        /// Draws a rhombus outline as four thin blocks. The corners sit at ±length on z and ±width
        /// on x around the centre. Each edge block is placed at its edge's midpoint, is as long as
        /// the edge and is turned along it with LookRotation. For width = length = 2.7, the first
        /// edge runs from (0,0,-2.7) to (2.7,0,0), giving a midpoint of (1.35,0,-1.35) and a length
        /// of about 3.82.
        /// </summary>
        private void HallDiamond(Transform root, Vector3 centre, float width, float length, float thickness, Material material)
        {
            Vector3[] corners =
            {
                new Vector3(0f, 0f, -length), new Vector3(width, 0f, 0f), new Vector3(0f, 0f, length), new Vector3(-width, 0f, 0f)
            };
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = corners[i];
                // The index (i + 1) % 4 wraps the last corner back to the first, which closes the
                // outline.
                Vector3 b = corners[(i + 1) % 4];
                // The rotation is assigned to the returned block after Block has placed it,
                // replacing whatever local rotation it had.
                Block(root, "Hall lozenge panel segment", centre + (a + b) * 0.5f,
                    new Vector3(thickness, 0.012f, (b - a).magnitude), material, false).transform.localRotation =
                    Quaternion.LookRotation(b - a, Vector3.up);
            }
        }

        /// <summary>
        /// Stacks a column under its own socket. Each frustum's offset is the previous offset plus
        /// that piece's height: the echinus at 0.44 is 1 high, so the shaft starts at 1.44 and
        /// reaches 15.54. At 5.7, 11.2 and 15.4 a band rings the shaft, made of a 0.24 string
        /// course with a 0.16 tag ring directly above it at capital + 0.24.
        /// </summary>
        private void HallColumn(Transform root, Vector3 at, Material shaft, Material trim)
        {
            Transform s = ShapeKit.Socket("Courtier cylinder pillar", root, at);
            Block(s, "Abacus block", Vector3.up * 0.22f, new Vector3(3.05f, 0.44f, 3.05f), trim, true);
            ShapeKit.Frustum("Doric echinus", s, Vector3.up * 0.44f, 1.48f, 1.28f, 1f, trim, 8);
            ShapeKit.Frustum("Entasis shaft", s, Vector3.up * 1.44f, 1.15f, 1.03f, 14.1f, shaft, 8);
            foreach (float capital in new[] { 5.7f, 11.2f, 15.4f })
            {
                ShapeKit.Frustum("Dog-tooth string course", s, Vector3.up * capital, 1.31f, 1.31f, 0.24f, trim, 8);
                ShapeKit.Frustum("Shaft tag ring", s, Vector3.up * (capital + 0.24f), 1.31f, 1.12f, 0.16f, shaft, 8);
            }
            Block(s, "Capital neck", Vector3.up * 15.85f, new Vector3(2.9f, 0.42f, 2.9f), trim, true);
            Block(s, "Impost block", Vector3.up * 16.2f, new Vector3(3.3f, 0.25f, 3.3f), shaft, true);
        }

        /// <summary>
        /// One hanging banner: a peg, a pointed cloth and a turned weight on it.
        /// </summary>
        private void HallBanner(Transform root, Vector3 at, float yaw, Material cloth, Material gold, Material bronze)
        {
            // The socket is yawed so the peg, cloth and weight all turn together about the hang
            // point.
            Transform s = ShapeKit.Socket("Coat hanging", root, at);
            s.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Block(s, "Eryri shield peg", Vector3.up * 0.08f, new Vector3(1.7f, 0.1f, 0.1f), bronze, false);
            // The cloth outline has a 1.3-wide top edge at the hang point and straight sides down
            // to y = -2.8. Its point is at -3.6, nudged 0.08 toward -z. The index list makes three
            // triangles: two for the upper rectangle and one for the point.
            List<Vector3> v = new List<Vector3>
            {
                new Vector3(-0.65f, 0f, 0f), new Vector3(0.65f, 0f, 0f),
                new Vector3(0.65f, -2.8f, 0f), new Vector3(0f, -3.6f, -0.08f),
                new Vector3(-0.65f, -2.8f, 0f)
            };
            ShapeKit.MeshObject("Banneret banner cloth", s, Vector3.zero, v,
                new List<int> { 0, 1, 2, 0, 2, 4, 4, 2, 3 }, cloth);
            // The weight is rotated 45° about z, so the rectangle shows as a diamond on the
            // cloth's centre line.
            Block(s, "Braith hanging weight", new Vector3(0f, -1.65f, -0.05f), new Vector3(0.48f, 0.64f, 0.035f), gold, false).transform.localRotation =
                Quaternion.Euler(0f, 0f, 45f);
        }

        /// <summary>
        /// A round-headed arch: two curved rings of segments meeting at the
        /// crown, with an optional infill between them.
        /// </summary>
        private void HallArch(Transform parent, Vector3 at, float half, float rise, float width, float depth, float yaw, Material material, bool infill = false)
        {
            // Segments are built in this yawed socket's space, so x runs across the span and y
            // runs up from at.
            Transform s = ShapeKit.Socket("Parapet merlon", parent, at);
            s.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The curve runs from the springing (±half, 0) at t = 0 to the crown (0, rise) at t =
            // 1. For half 4.2 and rise 4.8, t = 0.5 gives x = 4.2 × 0.75 = 3.15 and y = 4.8 × 0.75
            // = 3.6.
            Vector2 Curve(int side, float t) => new Vector2(side * half * (1f - t * t), rise * (2f * t - t * t));
            // side -1 builds the left half and +1 the right half. Each half has nine segments and
            // each segment is its own mesh object, so one arch makes 18 objects.
            for (int side = -1; side <= 1; side += 2)
            {
                const int steps = 9;
                for (int i = 0; i < steps; i++)
                {
                    Vector2 a = Curve(side, i / (float)steps);
                    Vector2 b = Curve(side, (i + 1) / (float)steps);
                    // At the springing the tangent is (0, 1) for both halves. Its perpendicular
                    // (-1, 0) times -side × width becomes (width, 0) on the right and (-width, 0)
                    // on the left, so the ring thickens away from the opening. At the crown the
                    // offset points straight up, putting the ring's top at rise + width.
                    Vector2 t = (b - a).normalized;
                    // Outward normal, flipped with the side.
                    Vector2 n = new Vector2(-t.y, t.x) * -side * width;
                    Vector2[] quad = { a, b, b + n, a + n };
                    List<Vector3> v = new List<Vector3>();
                    List<int> tris = new List<int>();
                    // Face appends a quad twice: once in the given order, then reversed with the
                    // opposite winding. Each face therefore draws from both sides whatever its
                    // corner order, and each call adds 8 vertices and 12 indices.
                    void Face(Vector3 p, Vector3 q, Vector3 r, Vector3 l)
                    {
                        int o = v.Count;
                        v.AddRange(new[] { p, q, r, l, l, r, q, p });
                        tris.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3, o + 4, o + 5, o + 6, o + 4, o + 6, o + 7 });
                    }
                    Vector3 P(int c, float z) => new Vector3(quad[c].x, quad[c].y, z);
                    // These are the front and back caps at ∓depth/2, followed by four sides that
                    // join each corner to the next across the depth. Without infill a segment has
                    // 6 faces and 48 vertices.
                    Face(P(0, -depth / 2f), P(1, -depth / 2f), P(2, -depth / 2f), P(3, -depth / 2f));
                    Face(P(3, depth / 2f), P(2, depth / 2f), P(1, depth / 2f), P(0, depth / 2f));
                    for (int c = 0; c < 4; c++)
                    {
                        Face(P(c, -depth / 2f), P(c, depth / 2f), P((c + 1) % 4, depth / 2f), P((c + 1) % 4, -depth / 2f));
                    }
                    if (infill)
                    {
                        // Infill adds a quad on each of two planes, inset 0.06 from the faces.
                        // Each quad runs from the segment's inner edge up to the flat line y =
                        // rise + width, closing the area above the curve up to the crown's top.
                        foreach (float z in new[] { -depth / 2f + 0.06f, depth / 2f - 0.06f })
                        {
                            Face(new Vector3(a.x, a.y, z), new Vector3(b.x, b.y, z), new Vector3(b.x, rise + width, z), new Vector3(a.x, rise + width, z));
                        }
                    }
                    // v and tris are created fresh for each step, so each mesh holds exactly one
                    // segment.
                    ShapeKit.MeshObject("Keystone arch ring segment", s, Vector3.zero, v, tris, material);
                }
            }
        }

        /// <summary>
        /// An open cone band, coloured from its top ring to its bottom ring and
        /// drawn with its own glow material.
        /// </summary>
        private void Cone(Transform root, string name, Vector3 top, Vector3 bottom,
            float topRadius, float bottomRadius, Color topColor, Color bottomColor, float fresnel)
        {
            // The loop runs Sides + 1 times, so the last vertex pair repeats the first angle and
            // the band closes with its own seam vertices. Vertex 2i lies on the top ring and 2i +
            // 1 on the bottom ring. Normals point in the horizontal direction of each angle, with
            // no tilt for the slope.
            const int Sides = 40;
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<int> t = new List<int>();
            for (int i = 0; i <= Sides; i++)
            {
                float angle = i * Mathf.PI * 2f / Sides;
                Vector3 side = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                v.Add(top + side * topRadius); n.Add(side); c.Add(topColor);
                v.Add(bottom + side * bottomRadius); n.Add(side); c.Add(bottomColor);
            }
            // Each step joins pair i to pair i + 1 with two triangles; for example, i = 0 gives
            // (0, 2, 1) and (1, 2, 3). No caps are added.
            for (int i = 0; i < Sides; i++)
            {
                int two = i * 2;
                t.AddRange(new[] { two, two + 2, two + 1, two + 1, two + 2, two + 3 });
            }
            Lit(root, name, v, n, c, t, fresnel);
        }

        /// <summary>
        /// A mesh with its own copy of the glow material, so its fresnel
        /// setting is not shared with other surfaces.
        /// </summary>
        private void Lit(Transform root, string name, List<Vector3> v, List<Vector3> n, List<Color> c, List<int> t, float fresnel)
        {
            Mesh mesh = new Mesh { name = name };
            // The normals are supplied, so only the bounds are recalculated after the data is set.
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetColors(c);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            GameObject o = new GameObject(name);
            o.transform.SetParent(root, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The cleanup component is given a reference to the mesh this call created.
            o.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
            // The gradient strength is 4 when fresnel is above zero and 0 otherwise, so a zero
            // fresnel also turns the gradient off.
            Material material = new Material(HallGlow) { name = name + " flamelight" };
            material.SetFloat("_Fresnel", fresnel);
            material.SetFloat("_GradientStrength", fresnel > 0f ? 4f : 0f);
            owned.Add(material);
            Renderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            // The surface neither casts nor receives shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        
        // -------------------- The home stage ----------------------

        /// <summary>
        /// The home stage: a paved court at half scale with a stone wall,
        /// benches, a leaf-framed window, a banner and sill lanterns, an
        /// optional arrival dais, and behind it a far field of trees, hills and
        /// towers. Returns the stage's root.
        /// </summary>
        public Transform BuildHomeStage(Transform parent, Vector3 position, bool dais)
        {
            // ForestMaterials runs first, before any block, leaf or tree below is made.
            ForestMaterials();
            Transform s = ShapeKit.Socket("Hall court", parent, position);
            Transform c = ShapeKit.Socket("Court floors", s, Vector3.zero);
            // The near court hangs under c at half scale, so every court coordinate below is
            // halved in s's space. For example, the 46 × 22 shrine floor covers 23 × 11.
            c.localScale = Vector3.one * 0.5f;

            // The court materials are renamed, recoloured copies of the world's materials. Only
            // shrine and applewood get extra cutoff and flash values, and shrine's _ZWrite is set
            // to 0 only under the monolith look.
            Material shrine = Copy(world.stoneLight, "Shrine plate", CourtLook.Sand, 2);
            shrine.SetFloat("_Cutoff", 12f);
            if (MonolithLook.Enabled) { shrine.SetFloat("_ZWrite", 0f); }
            shrine.SetFloat("_FlashAmount", 0.1f);
            Material applewood = Copy(world.ground, "Shrine followers' deck", CourtLook.Teal, 1);
            applewood.SetFloat("_Cutoff", 5.8f);
            applewood.SetFloat("_FlashAmount", 0.07f);
            Material ashlar = Copy(world.stone, "Ashlar", CourtLook.Course, 0);
            Material sea = Copy(world.stone, "Deep sea plate", new Color(0.4f, 0.62f, 0.68f), 0);
            Material orchard = Copy(world.stone, "Orchard grass", new Color(0.4f, 0.55f, 0.36f), 0);
            Material slope = Copy(world.stone, "Distant fell shadow", new Color(0.26f, 0.42f, 0.33f), 0);

            Block(c, "Shrine floor", new Vector3(-3f, -0.5f, 12f), new Vector3(46f, 1f, 22f), applewood, false);
            Block(c, "Old kitchen pane", new Vector3(-14.6f, 7f, 18f), new Vector3(22f, 16f, 2f), shrine, false);
            Block(c, "Kitchen cill", new Vector3(-14.6f, 0.35f, 16.9f), new Vector3(22.2f, 0.7f, 0.3f), ashlar, true);

            Block(c, "Settle bench position arm", new Vector3(-3.1f, 7f, 17.6f), new Vector3(1.3f, 16f, 2.8f), CutStone, true);
            Block(c, "Settle bench stand", new Vector3(-3.1f, 0.45f, 17.4f), new Vector3(1.9f, 0.9f, 3.3f), ashlar, true);

            Block(c, "Stone bench arm", new Vector3(9.3f, 7f, 18f), new Vector3(1.8f, 16f, 2.2f), shrine, true);
            Block(c, "Doric echinus", new Vector3(9.3f, 0.45f, 17.9f), new Vector3(2.4f, 0.9f, 2.8f), ashlar, true);

            // Under the monolith look the lintel shares the shrine material; otherwise it uses
            // timber like the dividers.
            Block(c, "Fretwork lintel", new Vector3(3.2f, 6.95f, 17.7f), new Vector3(14.5f, 1.2f, 1.8f), MonolithLook.Enabled ? shrine : timber, false);
            foreach (float mx in new[] { -1.4f, 1.7f, 4.8f, 7.9f })
            {
                Block(c, "Window divider", new Vector3(mx, 7.5f, 17.2f), new Vector3(0.36f, 0.36f, 4.2f), timber, false);
            }

            // The window's leaves: sprayed under the monolith look, clumped
            // otherwise, then a trailing fall of single leaves down one side.
            FacetBatch leaves = new FacetBatch(90210, closed: false);
            // Each tuple gives a centre, a radius and a tone. In the clumped look, tone 2 makes
            // gold the first colour and tone 0 makes dark the second; any other tone uses light
            // for both.
            foreach ((float lx, float ly, float lz, float lr, int tone) in new[]
            {
                (-2.3f, 7.75f, 16.9f, 1.5f, 0), (-1.1f, 7.9f, 17.6f, 1.0f, 1), (-0.2f, 7.6f, 16.6f, 0.7f, 2),
                (5.6f, 7.7f, 17.2f, 0.9f, 1), (6.9f, 7.85f, 17.4f, 1.3f, 0), (8.1f, 7.7f, 16.7f, 1.0f, 2),
                (9.3f, 7.95f, 17.3f, 1.6f, 1)
            })
            {
                if (MonolithLook.Enabled)
                {
                    // The spray branch ignores tone and passes all three leaf colours, 1200 and
                    // 0.22 for every tuple.
                    leaves.Spray(new Vector3(lx, ly, lz), lr, leafLight, leafDark, leafGold, 1200, 0.22f);
                }
                else
                {
                    leaves.Clump(new Vector3(lx, ly, lz), lr,
                        tone == 2 ? leafGold : leafLight, tone == 0 ? leafDark : leafLight, leafDark);
                }
            }
            // This trailing fall hangs 170 single leaves from about (9.3, 7.6) down to y = 2.6. t
            // is a 0..1 draw raised to the power 1.6, which pushes values toward 0 and crowds
            // leaves near the top. A draw of 0.5 gives t ≈ 0.33 and y = 7.6 - 5 × 0.33 ≈ 5.95.
            for (int i = 0; i < 170; i++)
            {
                float t = Mathf.Pow(leaves.Range(0f, 1f), 1.6f);
                // x weaves around 9.3 on a sine of t, with a random spread of ±0.75 that narrows
                // to ±0.3 at the bottom. Leaf size lerps from 0.5 at the top to 0.26 at the
                // bottom, scaled by 0.8 to 1.2. z is 16.86 less up to 0.05.
                leaves.Leaf((leaves.Next(5) < 2) ? leafDark : (leaves.Next(6) == 0 ? leafGold : leafLight),
                    new Vector3(9.3f + Mathf.Sin(t * 4f + 1f) * 0.25f + leaves.Range(-0.75f, 0.75f) * (1f - t * 0.6f),
                        7.6f - t * 5f, 16.86f - leaves.Range(0f, 0.05f)),
                    Quaternion.Euler(leaves.Range(-10f, 10f), 180f + leaves.Range(-10f, 10f), leaves.Range(-55f, 55f)),
                    Mathf.Lerp(0.5f, 0.26f, t) * leaves.Range(0.8f, 1.2f), -99f, 99f);
            }
            // Build is called once, after every clump, spray and single leaf has been added to the
            // batch.
            leaves.Build("Bush window cloud", c, true);

            Transform banner = ShapeKit.Socket("Heraldic tree banner", c, new Vector3(6.7f, 0f, 17.2f));
            banner.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Under the monolith look the banner and lanterns get renamed, recoloured copies of
            // Inlay and WarmGlow; otherwise they share the originals.
            Material bronze = MonolithLook.Enabled ? Copy(Inlay, "Seal bronze", new Color(0.61f, 0.4f, 0.16f), 0) : Inlay;
            Material lantern = MonolithLook.Enabled ? Copy(WarmGlow, "Lantern lit window", new Color(0.92f, 0.46f, 0.12f), 0) : WarmGlow;
            HangClear(Banner(banner, new Vector3(0f, 6.5f, 0f), Pennant, 2.7f, bronze));
            Block(c, "Courtyard period sill", new Vector3(3.1f, 0.55f, 21.5f), new Vector3(13.4f, 1.1f, 0.7f), shrine, false);
            Block(c, "Outer sill edge", new Vector3(3.1f, 1.18f, 21.5f), new Vector3(13.4f, 0.16f, 0.95f), CutStone, false);
            // The two lanterns stand over brackets at x = -0.9 and 6.9 along the sill. Each hangs
            // from a socket turned 180°, like the banner's.
            foreach (float lx in new[] { -0.9f, 6.9f })
            {
                Block(c, "Sill bracket", new Vector3(lx, 0.85f, 21.5f), new Vector3(1.15f, 1.7f, 1.15f), CutStone, true);
                Transform hang = ShapeKit.Socket("Sill diamond lamp", c, new Vector3(lx, 2.08f, 21.5f));
                hang.localRotation = Quaternion.Euler(0f, 180f, 0f);
                Lantern(hang, Vector3.zero, lantern);
            }
            if (dais)
            {
                // The arrival dais: a stepped plinth, a sandstone disc, a navy
                // inlay and a ring of court line on top.
                Transform llys = ShapeKit.Socket("Llys arrival dais", c,
                    new Vector3(HomeDaisTop.x, 0f, HomeDaisTop.z) / 0.5f);
                // The socket uses HomeDaisTop's x and z divided by 0.5 to undo c's half scale, so
                // the dais lands at HomeDaisTop's x and z in s's space. For example, x = 3 becomes
                // 6 locally and back to 3 after scaling. Its y is 0, not HomeDaisTop.y.
                Vector3 sp = Vector3.zero;
                ShapeKit.Frustum("Stepped oak plinth", llys, sp, 2.75f, 2.68f, 0.25f, CutStone, 40);
                ShapeKit.Frustum("Sandstone device wheel", llys, sp + Vector3.up * 0.25f, 2.22f, 2.16f, 0.22f, shrine, 40);
                ShapeKit.Frustum("Navy coat pool", llys, sp + Vector3.up * 0.38f, 2.25f, 2.25f, 0.06f, Inlay, 40);
                // The ring mesh is turned -90° about x after creation, so it lies flat on top of
                // the stack at 0.475.
                ShapeKit.RingMesh("Llys court lines", llys, sp + Vector3.up * 0.475f, 1.6f, 0.12f, CourtLine, 64).
                    transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            }

            // From here c is s itself, so the far field is built at full scale. Anything added
            // after this line is no longer halved.
            c = s;
            // Far field, at full scale.
            Block(c, "Deep sea plate", new Vector3(0f, -14f, 220f), new Vector3(900f, 1f, 420f), sea, false);
            foreach ((float tx, float tz, float th, int style) in new[]
            {
                (-1.6f, 28f, 2.3f, 1), (9.2f, 27f, 2.1f, 2), (12.5f, 35f, 3.0f, 7), (-4f, 41f, 3.0f, 3), (17f, 46f, 3.4f, 5)
            })
            {
                // Trees sit lower under the monolith look, at y = -12 instead of -7.4.
                Tree(c, new Vector3(tx, MonolithLook.Enabled ? -12f : -7.4f, tz), th, style);
            }
            FacetBatch far = new FacetBatch(555, closed: false);
            foreach ((float hx, float hz, float hy, float hr) in new[]
            {
                (-30f, 150f, -20f, 46f), (34f, 120f, -24f, 34f), (80f, 190f, -20f, 60f), (6f, 210f, -26f, 54f),
                (-90f, 250f, -18f, 80f), (130f, 300f, -14f, 90f), (30f, 340f, -20f, 80f)
            })
            {
                // Each of the seven hill clumps uses orchard for its first two colours and slope
                // for the third.
                far.Clump(new Vector3(hx, hy, hz), hr, orchard, orchard, slope);
            }
            far.Build("Mountain camp clouds", c, true);
            
            // Distant landmarks: a broken ring, towers and a row of trees under
            // the monolith look, plain towers and a cairn otherwise.
            if (MonolithLook.Enabled)
            {
                // MonolithMaterials runs before the ring and towers that follow.
                MonolithMaterials();
                BrokenRing(c, new Vector3(30f, 25f, 185f), 23f, 3.4f);
                foreach (Vector3 mp in new[] { new Vector3(-18f, 17f, 148f), new Vector3(-29f, 9f, 170f),
                                               new Vector3(64f, 20f, 215f) })
                {
                    // Tower height is twice the y position plus 15, so y = 17 gives 49.
                    MonolithBlock(c, "Distant Soedaban-sha tower", mp,
                        new Vector3(7f, mp.y * 2f + 15f, 9f), shrine);
                }
                // This is a row of sixteen trees from x = -25 to 50 in steps of 5. Their z steps
                // through 65, 73 and 81 by i % 3, their height runs from 2.6 to 3.2 by i % 4, and
                // their styles run from 200 to 215.
                for (int i = 0; i < 16; i++)
                {
                    Tree(c, new Vector3(-25 + i * 5f, -12f, 65 + (i % 3) * 8f), 2.6f + (i % 4) * 0.2f, 200 + i);
                }
            }
            else
            {
                Tower(c, new Vector3(-12f, 2f, 150f), 21f, 1);
                Tower(c, new Vector3(-24f, 2f, 142f), 13f, 2);
                Tower(c, new Vector3(-2f, 2f, 156f), 15f, 0);
                Block(c, "Distant cairn", new Vector3(-13f, 5f, 153f), new Vector3(26f, 10f, 6f), world.stoneLight, true);
                Tower(c, new Vector3(70f, 8f, 196f), 18f, 3);
            }
            // The world's time-of-day lanterns for the stage.
            TimesOfDay.Lanterns(world.DayLook, s, 0.18f);
            // The caller gets the outer socket s, not the half-scale court.
            return s;
        }

        /// <summary>
        /// The kingdom's floor material, made on first use.
        /// </summary>
        public Material KingdomFloor
        {
            // The getter calls KingdomMaterials before returning, so the field is filled on first
            // read.
            get { KingdomMaterials(); return kingdomFloor; }
        }

        private void KingdomMaterials()
        {
            // kingdomFloor serves as the built flag. Once it is set, later calls return at once
            // and kingdomBand, kingdomStone and kingdomBorder are not made again.
            if (kingdomFloor != null) { return; }
            // GardenMaterials runs before any of the kingdom copies are made.
            GardenMaterials();

            kingdomFloor = Copy(world.ground, "Kingdom inventory floor",
                new Color(0.40f, 0.58f, 0.52f), 1);
            CourtLook.Floor(kingdomFloor);
            kingdomBand = Copy(world.stone, "Kingdom warm plinth band",
                new Color(0.66f, 0.4f, 0.3f), 0);
            kingdomStone = Copy(world.stoneLight, "Kingdom sandstone facade",
                new Color(0.94f, 0.86f, 0.7f), 2);
            CourtLook.Wall(kingdomStone, 0f);
            kingdomBorder = Copy(world.stone, "Kingdom navy moulding",
                new Color(0.26f, 0.27f, 0.42f), 0);
        }
    }
}
