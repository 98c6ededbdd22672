/*
 * Builds a stylised cosmetic figure entirely from generated geometry. The constructor creates a
 * root object, attaches an asset list and a presentation rig, makes a shared palette, then calls
 * the piece builders for the chosen look, and each builder parents its parts under one of the
 * rig's region roots. Parts come from a few helpers: scaled sphere primitives, rounded boxes,
 * swept tubes, spline capes and partial curves; every generated mesh goes through Flat, which
 * registers it in the asset list. Materials come from M, which caches them by parameter key and
 * can add a procedural grey texture, while Emit and Glass make uncached copies of those cached
 * bases. Mark tags moving parts with ArtStudyMotion components, and Sample drives all of them for
 * one time value.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Procedurally built cosmetic figure. Each look combines body, headwear,
    /// neckwear and footwear pieces generated from primitives and swept meshes.
    /// </summary>
    public sealed class OddmentArtStudy
    {
        /// <summary>
        /// Quack is handled apart from the rest in the constructor; every other value first gets
        /// the head, then the body, shoe and headwear or neckwear pieces listed in its switch case.
        /// </summary>
        public enum Look { Diver, Forest, Box, Bread, Street, Noodle, Quack, Mix, Bare, Wizard, Comet }

        /// <summary>
        /// Top object named after the look and parented under the caller's transform; everything
        /// built here sits below it, which is what Sample searches.
        /// </summary>
        public readonly Transform Root;
        /// <summary>
        /// Region roots from this rig are the parents for each piece, so a piece's region decides
        /// where it is attached.
        /// </summary>
        public readonly CosmeticPresentationRig Rig;

        /// <summary>
        /// Receives every mesh, texture and material this class creates, through its owned list.
        /// </summary>
        private readonly ArtStudyAssets assets;
        /// <summary>
        /// Cache used by M, keyed by the concatenated colour, smoothness, metal and texture
        /// arguments, so equal requests share one material instance.
        /// </summary>
        private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Palette shared by the builders; it is filled in the constructor before any piece is
        /// built, because every builder reads these fields.
        /// </summary>
        private Material ink, ivory, gold, orange, teal, green, pink;

        /// <summary>
        /// The order matters: the root, the asset component and the rig must exist before M or H is
        /// called, because M writes into assets.owned and H asks Rig for region roots.
        /// </summary>
        public OddmentArtStudy(Transform parent, Look look)
        {
            // SetParent with worldPositionStays false keeps the root's local position at zero, so
            // it sits on the parent's origin.
            Root = new GameObject(look.ToString()).transform;
            Root.SetParent(parent, false);
            assets = Root.gameObject.AddComponent<ArtStudyAssets>();
            Rig = Root.gameObject.AddComponent<CosmeticPresentationRig>();

            // A small shared palette used by every look.
            ink = M(Hex.Ink, .28f);
            ivory = M(Hex.Ivory, .42f);
            gold = M(Hex.Gold, .65f, .55f);
            orange = M(Hex.Orange, .35f);
            teal = M(Hex.Teal, .35f);
            // Green is the only palette colour with a procedural texture; passing Hex.CapTexture
            // picks the zig-zag branch of the pattern in M.
            green = M(Hex.Green, .18f, 0, Hex.CapTexture);
            pink = M(Hex.Pink, .32f);

            // Quack returns early, so that look has no head, no region pieces from the switch and
            // no Float motion on the root.
            if (look == Look.Quack)
            {
                Quack();
                return;
            }

            // The head is built for every remaining look before the switch, so head-relative
            // pieces such as hats and helmets always have a head below them.
            Head();
            switch (look)
            {
                case Look.Diver:
                    Astronaut();
                    Shoes(false, true);
                    DiverHelmet();
                    break;
                case Look.Forest:
                    Sun();
                    Shoes(false, false);
                    MushroomCap();
                    break;
                case Look.Box:
                    CardboardBox();
                    Shoes(true, false);
                    break;
                case Look.Bread:
                    Costume();
                    Shoes(false, false);
                    BreadSlice();
                    Bow();
                    break;
                case Look.Street:
                    Suspenders();
                    Shoes(true, false);
                    BinTop();
                    break;
                case Look.Noodle:
                    Costume();
                    Shoes(false, false);
                    Noodle();
                    break;
                case Look.Mix:
                    Suspenders();
                    Shoes(true, false);
                    DiverHelmet();
                    Noodle();
                    break;
                case Look.Bare:
                    Costume();
                    Shoes(false, false);
                    break;
                case Look.Wizard:
                    Wizard();
                    Shoes(false, false);
                    WizardHat(false);
                    WizardSash();
                    break;
                case Look.Comet:
                    Wizard();
                    Shoes(false, false);
                    WizardHat(true);
                    WizardSash();
                    break;
            }
            // The whole figure floats as one; parts marked earlier move on top of that, because
            // their motions sit on child transforms.
            Mark(Root, ArtStudyMotion.Movement.Float);
        }

        /// <summary>
        /// Short accessor: returns the rig's root transform for a region, used as the parent for
        /// every part of a piece.
        /// </summary>
        private Transform H(CosmeticPresentationRig.Region region)
        {
            return Rig.RegionRoot(region);
        }

        /// <summary>
        /// Shorthand constructor so the long lists of positions and sizes stay compact.
        /// </summary>
        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Advances every animated part to the given time. GetComponentsInChildren also returns a
        /// component on Root itself and skips inactive objects, so the root's Float motion is
        /// included and hidden parts are not sampled.
        /// </summary>
        public void Sample(float time)
        {
            foreach (ArtStudyMotion motion in Root.GetComponentsInChildren<ArtStudyMotion>())
                motion.Sample(time);
        }

        /// <summary>
        /// Adds a fresh ArtStudyMotion each call, so marking the same transform twice stacks two
        /// motions. Phase lets parts built in a loop move out of step, for example bubbles at i *
        /// .47.
        /// </summary>
        private void Mark(Transform target, ArtStudyMotion.Movement movement, float phase = 0f)
        {
            ArtStudyMotion motion = target.gameObject.AddComponent<ArtStudyMotion>();
            motion.movement = movement;
            motion.phase = phase;
        }

        /// <summary>
        /// Returns a URP Lit material for a colour, reusing a cached one when the same arguments
        /// were seen before. The key is plain string concatenation: for example, hex plus 0.25, 0
        /// and an empty spatter string. Callers that change a returned material change it for every
        /// later caller with the same arguments.
        /// </summary>
        private Material M(string hex, float smooth = 0.25f, float metal = 0f, string spatter = "")
        {
            string key = hex + smooth + metal + spatter;
            if (materials.TryGetValue(key, out Material m))
                return m;
            // The parse result is not checked; the colour in c is used as it comes out.
            ColorUtility.TryParseHtmlString(Hex.Hash + hex, out var c);
            m = new Material(Shader.Find(Hex.UrpLitShader)) { name = hex + Hex.InkSelector + spatter };
            m.SetColor(Hex.BaseColor, c);
            m.SetFloat(Hex.Smoothness, smooth);
            m.SetFloat(Hex.Metallic, metal);
            // Only a non-empty spatter name adds a texture, and that texture is built once per
            // cached material, not once per call.
            if (spatter.Length > 0)
            {
                // Small procedural albedo break-up.
                var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                    { name = spatter + Hex.CaptureTextureSuffix };
                tex.wrapMode = TextureWrapMode.Repeat;
                // One 256 by 256 grey pattern is generated per textured material, with pixel (x,
                // y) stored at y * 256 + x.
                Color[] px = new Color[256 * 256];
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        // The spatter name picks the pattern: the face-paint name gives a faint
                        // ripple of about ±.021, the cap name a stronger zig-zag band whose x
                        // shift repeats every 16 rows, and any other name a grid of sines of about
                        // ±.09.
                        float cloud = spatter == Hex.FacePaintTexture
                            ? Mathf.Sin(x * 1.7f) * .012f + Mathf.Cos(y * 1.9f) * .009f
                            : spatter == Hex.CapTexture
                                ? Mathf.Sin((x + Mathf.Abs(y % 16 - 8) * 1.6f) * Mathf.PI / 8f) * .12f
                                   + Mathf.Cos(y * Mathf.PI / 4f) * .05f
                                : Mathf.Sin(x * Mathf.PI * .5f) * .045f
                                  + Mathf.Sin(y * Mathf.PI * .5f) * .045f;
                        // Perlin grain adds roughly 0 to .08 on top of the pattern, so a pixel
                        // with cloud 0 and grain .04 comes out at .90 brightness.
                        float grain = Mathf.PerlinNoise(x * .41f, y * .41f) * .08f;
                        // The texture only darkens or lightens the base colour around 86 percent
                        // grey; it carries no colour of its own.
                        px[y * 256 + x] = Color.white * (.86f + cloud + grain);
                        // Alpha is reset to 1 because scaling Color.white by the brightness also
                        // scales its alpha.
                        px[y * 256 + x].a = 1f;
                    }
                tex.SetPixels(px);
                tex.Apply();
                // The texture is registered before the material so both show up in the asset list.
                assets.owned.Add(tex);
                m.SetTexture(Hex.MainTex, tex);
            }
            assets.owned.Add(m);
            materials.Add(key, m);
            return m;
        }

        /// <summary>
        /// Builds an emissive copy of the cached base material; each call makes a new, uncached
        /// material, so emission settings never leak into the shared cache entry.
        /// </summary>
        private Material Emit(string hex, float amount)
        {
            // new Material(source) copies the cached material, so the keyword and emission colour
            // set below affect only this copy.
            Material m = new Material(M(hex));
            ColorUtility.TryParseHtmlString(Hex.Hash + hex, out var c);
            m.EnableKeyword(Hex.EmissionKeyword);
            // Emission is the base colour scaled by amount; for example .45 gives a glow at 45
            // percent of that colour.
            m.SetColor(Hex.EmissionColor, c * amount);
            assets.owned.Add(m);
            return m;
        }

        /// <summary>
        /// Makes an uncached transparent copy of a glossy, slightly metallic base (smoothness .94,
        /// metal .15), with strength used as the colour's alpha.
        /// </summary>
        private Material Glass(string hex, float strength)
        {
            Material m = new Material(M(hex, .94f, .15f));
            Color c = m.GetColor(Hex.BaseColor);
            c.a = strength;
            m.SetColor(Hex.BaseColor, c);
            // Surface, blend-mode and depth-write floats are set together with the blend factors
            // below, so the material blends by its own alpha without writing depth.
            m.SetFloat(Hex.Surface, 1);
            m.SetFloat(Hex.BlendMode, 0);
            m.SetFloat(Hex.ZWrite, 0);
            m.SetFloat(Hex.SourceBlend, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat(Hex.DestinationBlend, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat(Hex.SourceBlendAlpha, (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat(Hex.DestinationBlendAlpha, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetOverrideTag(Hex.RenderTypeTag, Hex.TransparentRenderType);
            m.EnableKeyword(Hex.AlphaBlendKeyword);
            // Render queue Transparent (3000) makes it draw after opaque parts, so the head and
            // fish show through the dome.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            assets.owned.Add(m);
            return m;
        }

        private Transform Pivot(string name, Transform parent, Vector3 p)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = p;
            return t;
        }

        /// <summary>
        /// Despite its name this makes a sphere primitive; because the primitive sphere has a
        /// diameter of 1, the scale s is the full width of the ellipsoid on each axis.
        /// </summary>
        private Transform Box(string name, Transform parent, Vector3 p, Vector3 s, Material mat)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = name;
            Collider c = g.GetComponent<Collider>();
            // The collider is disabled before it is destroyed because Destroy only takes effect
            // later in play mode, and the part must not collide in the meantime.
            c.enabled = false;
            // In edit mode Destroy is not allowed, so DestroyImmediate removes the collider there
            // instead.
            if (Application.isPlaying) Object.Destroy(c);
            else Object.DestroyImmediate(c);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = p;
            // Position and scale are local to the given parent, which is usually a region root or
            // a pivot.
            g.transform.localScale = s;
            g.GetComponent<Renderer>().sharedMaterial = mat;
            return g.transform;
        }

        /// <summary>
        /// Turns vertex, triangle and UV lists into a mesh object under parent at its local origin;
        /// callers move the returned transform themselves. Normals and bounds are recalculated
        /// here, so callers that need other normals overwrite them afterwards.
        /// </summary>
        private Transform Flat(string name, Transform parent, List<Vector3> v, List<int> t,
            List<Vector2> uv, Material mat)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.SetUVs(0, uv);
            m.RecalculateNormals();
            m.RecalculateBounds();
            assets.owned.Add(m);
            GameObject g = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(parent, false);
            g.GetComponent<MeshFilter>().sharedMesh = m;
            g.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return g.transform;
        }

        /// Sweep a circular cross-section along the rail.
        private Transform Tube(string name, Transform parent, Vector3[] rail, float[] radii,
            Material mat, int segments = 10, bool closed = false)
        {
            // Sweeps a circle of segments points along rail, builds one ring per rail point, and
            // joins neighbouring rings with quads; a closed rail is expected to repeat its first
            // point at the end.
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            // Explicit normals for closed rings remove the twist seam that ordinary
            // recalculation can create at the first/last circumference sample.
            List<Vector3> normals = new List<Vector3>();
            // For closed rails the last point is treated as a copy of the first: last is the count
            // of distinct points, so ring indices wrap with % last.
            int last = closed ? rail.Length - 1 : rail.Length;
            for (int i = 0; i < rail.Length; i++)
            {
                // With 65 points from RadiusRing, last is 64 and i = 64 maps back to ring 0, so
                // the final ring sits exactly on the first and closes the loop.
                int ring = closed ? i % last : i;
                // The forward direction is a central difference of neighbouring points; open rails
                // clamp at the ends, while closed rails wrap so the first and last rings get the
                // same frame.
                Vector3 forward = closed
                    ? rail[(ring + 1) % last] - rail[(ring + last - 1) % last]
                    : rail[Mathf.Min(i + 1, rail.Length - 1)] - rail[Mathf.Max(i - 1, 0)];
                forward.Normalize();
                // When the path runs almost vertically, world forward replaces world up as the
                // reference, because the cross product with a near-parallel up would be close to
                // zero.
                Vector3 refVector = Mathf.Abs(forward.y) > .9f ? Vector3.forward : Vector3.up;
                Vector3 side = Vector3.Cross(forward, refVector).normalized;
                Vector3 up = Vector3.Cross(forward, side).normalized;
                // Each ring has segments + 1 vertices: the last one repeats angle 0 so the U
                // coordinate can run from 0 to 1 across a seam.
                for (int j = 0; j <= segments; j++)
                {
                    // For closed tubes the seam vertex uses angle 0 exactly rather than 2π, so it
                    // lands on the same spot as the first vertex without rounding drift.
                    float a = (closed && j == segments ? 0 : j) * Mathf.PI * 2 / segments;
                    Vector3 around = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                    // The radius index follows the ring and clamps to the last entry, so a
                    // one-entry array gives a constant radius and longer arrays taper the tube
                    // ring by ring.
                    v.Add(rail[ring] + around * radii[Mathf.Min(ring, radii.Length - 1)]);
                    normals.Add(around);
                    // V runs from 0 at the first rail point to 1 at the last; a rail of one point
                    // would divide by zero here.
                    uv.Add(new Vector2((float)j / segments,
                        (float)i / (rail.Length - 1)));
                    // Quads are emitted from the second ring on and only up to segments - 1
                    // around, linking vertex k with the matching vertex one ring back (k -
                    // segments - 1).
                    if (i == 0 || j == segments)
                        continue;
                    int k = i * (segments + 1) + j;
                    t.Add(k); t.Add(k - segments - 1); t.Add(k + 1);
                    t.Add(k + 1); t.Add(k - segments - 1); t.Add(k - segments);
                }
            }
            Transform tube = Flat(name, parent, v, t, uv, mat);
            // Closed tubes replace the recalculated normals with the radial directions, so the
            // seam where the first and last rings meet gets matching normals.
            if (closed)
                tube.GetComponent<MeshFilter>().sharedMesh.SetNormals(normals);
            return tube;
        }

        /// <summary>
        /// Builds a torus: a closed 65-point circle of the given radius in the local XZ plane,
        /// swept with a tube of the given thickness. The optional rotation tilts the ring; without
        /// it the ring lies flat around the Y axis.
        /// </summary>
        private Transform RadiusRing(string name, Transform parent, Vector3 p, float radius, float tube, Material mat,
            Quaternion? rot = null)
        {
            // 64 steps plus one repeated point at angle 2π, as the closed mode of Tube expects.
            Vector3[] path = new Vector3[65];
            for (int i = 0; i < path.Length; i++)
            {
                float a = i * Mathf.PI * 2 / 64;
                path[i] = V(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius);
            }
            // A one-entry radius array keeps the tube thickness constant all around the ring.
            Transform t = Tube(name, parent, path, new[] { tube }, mat, 10, true);
            t.localPosition = p;
            t.localRotation = rot ?? Quaternion.identity;
            return t;
        }

        /// <summary>
        /// Builds a box with rounded edges and corners: six 9 by 9 grids, one per face, each point
        /// projected onto a rounded shell of the given outer size and corner radius.
        /// </summary>
        private Transform RoundedBox(string name, Transform parent, Vector3 p, Vector3 size, float rad,
            Material mat)
        {
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            // Each face grid is clamped to an inner box and pushed out by the corner radius.
            Vector3 limit = size * .5f - Vector3.one * rad;
            // limit is the inner box that stays square; points outside it are rounded. For a sole
            // of size (.34, .12, .48) with radius .04, limit is (.13, .02, .2).
            for (int f = 0; f < 6; f++)
            {
                // Face f picks its outward normal in the order +X, -X, +Y, -Y, +Z, -Z.
                Vector3 n = f == 0 ? Vector3.right : f == 1 ? Vector3.left : f == 2 ? Vector3.up
                    : f == 3 ? Vector3.down : f == 4 ? Vector3.forward : Vector3.back;
                // Rotating the normal's components gives an axis lying in the face, and the cross
                // product gives the second one, so u and w span each face.
                Vector3 u = new Vector3(n.y, n.z, n.x);
                Vector3 w = Vector3.Cross(n, u);
                int start = v.Count;
                for (int a = 0; a <= 8; a++)
                    for (int b = 0; b <= 8; b++)
                    {
                        // Grid coordinates run from -1 to 1 on both face axes, so raw lies on the
                        // unit cube's surface before scaling to half the size.
                        Vector3 raw = n + u * (2f * b / 8 - 1) + w * (2f * a / 8 - 1);
                        Vector3 box = Vector3.Scale(raw, size * .5f);
                        // Clamping to limit finds the nearest point on the inner box; for the
                        // sole's top corner (.17, .06, .24) that is (.13, .02, .2).
                        Vector3 shell = V(Mathf.Clamp(box.x, -limit.x, limit.x),
                            Mathf.Clamp(box.y, -limit.y, limit.y), Mathf.Clamp(box.z, -limit.z, limit.z));
                        // Pushing out from the inner box by rad rounds the edges: the corner above
                        // moves from (.13, .02, .2) by .04 along the normalised (1, 1, 1)
                        // direction, while a face centre keeps its flat position.
                        v.Add(shell + (box - shell).normalized * rad);
                        uv.Add(new Vector2(b / 8f, a / 8f));
                        if (b == 8 || a == 8)
                            continue;
                        // Rows of the face grid are 9 vertices wide, so q + 9 is the point
                        // straight above and q + 10 the diagonal point of the quad.
                        int q = start + a * 9 + b;
                        t.Add(q); t.Add(q + 1); t.Add(q + 8 + 1);
                        t.Add(q + 1); t.Add(q + 8 + 2); t.Add(q + 8 + 1);
                    }
            }
            Transform o = Flat(name, parent, v, t, uv, mat);
            o.localPosition = p;
            return o;
        }

        /// <summary>
        /// Shorthand for an open, eight-sided rod of constant radius r through the given points;
        /// two points give a straight stick.
        /// </summary>
        private void Poly(string name, Transform parent, Material mat, float r, params Vector3[] points)
        {
            Tube(name, parent, points, new[] { r }, mat, 8);
        }

        /// Spline-swept tube with spline-interpolated radii and a slight surface wave.
        private Transform RadiusCape(string name, Transform parent, Vector3 arm,
            Vector3[] flank, float[] radii, Material mat, float fitSelection = .02f)
        {
            // The path is evaluated as a Catmull-Rom spline with 8 samples per segment. radii
            // needs at least as many entries as path, because the radius spline reads the same
            // indices.
            var draft = new CapeDraft { path = flank };
            // For example, a 7-point robe path gives 6 * 8 + 1 = 49 rings.
            int rings = (draft.path.Length - 1) * 8 + 1;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            for (int i = 0; i < rings; i++)
            {
                // u is measured in path segments, so ring 12 is at u = 1.5, halfway between the
                // second and third path points.
                float u = i / 8f;
                // The segment index is clamped to the last segment, so the final ring (u = n - 1)
                // evaluates at frac 1 and lands exactly on the last path point.
                int s = Mathf.Min(draft.path.Length - 2, Mathf.FloorToInt(u));
                float frac = u - s;
                float a = radii[Mathf.Max(0, s - 1)], b = radii[s],
                    c = radii[s + 1], d = radii[Mathf.Min(draft.path.Length - 1, s + 2)];
                // The radius uses the same Catmull-Rom formula on the radii array and is floored
                // at .002, so the spline overshooting below zero cannot invert the surface.
                float r = Mathf.Max(.002f, .5f * (2 * b + (-a + c) * frac
                    + (2 * a - 5 * b + 4 * c - d) * frac * frac + (-a + 3 * b - 3 * c + d) * frac * frac * frac));
                // The tangent is a small central difference of ±.01 along the spline, clamped at
                // both ends.
                Vector3 tangent = (CapePoint(Mathf.Min(draft.path.Length - 1, u + .01f), ref draft)
                    - CapePoint(Mathf.Max(0, u - .01f), ref draft)).normalized;
                // Cross products with world forward give the ring's two axes, so rings follow the
                // path while keeping their side axis in the plane perpendicular to world forward.
                Vector3 sideAxis = Vector3.Cross(tangent, Vector3.forward).normalized;
                Vector3 depthAxis = Vector3.Cross(sideAxis, tangent).normalized;
                for (int j = 0; j < 64; j++)
                {
                    float angle = j * Mathf.PI * 2 / 64;
                    // The wave adds seven lobes around each ring; fitSelection .035 changes the
                    // radius by up to ±3.5 percent, and 0 gives a plain circle.
                    float wave = 1 + Mathf.Sin(angle * 7 + .3f) * fitSelection;
                    v.Add(CapePoint(u, ref draft) + (sideAxis * Mathf.Cos(angle) + depthAxis * Mathf.Sin(angle)) * r * wave);
                    uv.Add(new Vector2(j / 64f, (float)i / (rings - 1)));
                    if (i == rings - 1) continue;
                    // Rings have 64 vertices with no duplicated seam; (j + 1) % 64 wraps the last
                    // quad back to the first vertex.
                    int p = i * 64 + j, q = i * 64 + (j + 1) % 64;
                    t.AddRange(new[] { p, p + 64, q, q, p + 64, q + 64 });
                }
            }
            // A part built under the cape-shape name gets an open, thickened end instead of a cap:
            // an inner wall is added over the last nine rings.
            if (name == Hex.CapeShapeObject)
            {
                // fitRing starts nine rings before the end; a two-point path still gives nine
                // rings, so fitRing is never negative.
                int fitRing = rings - 8 - 1;
                int fitStart = v.Count;
                for (int i = fitRing; i < rings; i++)
                {
                    Vector3 center = CapePoint(i / 8f, ref draft);
                    for (int j = 0; j < 64; j++)
                    {
                        // Inner wall vertices are the outer ones pulled .014 toward the spline
                        // centre, but never closer than .002, so the wall keeps its thickness
                        // without crossing the centre.
                        Vector3 offset = v[i * 64 + j] - center;
                        v.Add(center + offset.normalized * Mathf.Max(.002f, offset.magnitude - .014f));
                        uv.Add(new Vector2(j / 64f, (float)i / (rings - 1)));
                        if (i == rings - 1) continue;
                        int p = fitStart + (i - fitRing) * 64 + j, q = fitStart + (i - fitRing) * 64 + (j + 1) % 64;
                        // The winding is reversed from the outer surface so the inner wall faces
                        // inward.
                        t.AddRange(new[] { p, q, p + 64, q, q + 64, p + 64 });
                    }
                }
                // Joins the outer last ring to the inner last ring, which starts 8 * 64 vertices
                // into the inner block, closing the lip of the open end.
                for (int j = 0; j < 64; j++)
                {
                    int mouth = (rings - 1) * 64 + j, next = (rings - 1) * 64 + (j + 1) % 64;
                    int shell = fitStart + 8 * 64 + j, shell2 = fitStart + 8 * 64 + (j + 1) % 64;
                    t.AddRange(new[] { mouth, shell, next, next, shell, shell2 });
                }
            }
            // Two centre points are added for end caps; the start is always capped, the far end
            // only when the part has no open end.
            int front = v.Count;
            v.Add(draft.path[0]);
            uv.Add(Vector2.zero);
            int tipCenter = v.Count;
            v.Add(draft.path[draft.path.Length - 1]);
            uv.Add(Vector2.one);
            for (int j = 0; j < 64; j++)
            {
                t.AddRange(new[] { front, j, (j + 1) % 64 });
                // A part built under the cape-shape name skips this fan, leaving the lip built
                // above as its only end.
                if (name != Hex.CapeShapeObject)
                    t.AddRange(new[] { tipCenter, (rings - 1) * 64 + (j + 1) % 64, (rings - 1) * 64 + j });
            }
            Transform o = Flat(name, parent, v, t, uv, mat);
            o.localPosition = arm;
            return o;
        }

        /// Elliptical section swept along a smoothed curve, optionally only a part of it.
        private Transform Curve(string name, Transform parent, Vector3[] points, float horizontal, float vertical,
            Material mat, float start = 0f, float stop = 1f)
        {
            // The points are smoothed first, so start and stop select a fraction of the smoothed
            // samples rather than of the input points.
            Vector3[] smooth = Spline(points);
            // For a 6-point scarf path Spline returns 41 samples; start .76 and stop .82 round to
            // samples 30 and 33, which is one stripe.
            int center = Mathf.RoundToInt((smooth.Length - 1) * start);
            int end = Mathf.RoundToInt((smooth.Length - 1) * stop);
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            for (int i = center; i <= end; i++)
            {
                Vector3 tangent = (smooth[Mathf.Min(i + 1, smooth.Length - 1)]
                    - smooth[Mathf.Max(i - 1, 0)]).normalized;
                // The section's wide axis runs around the local Y axis, perpendicular to the
                // point's horizontal direction from the origin, so the scarf lies flat around the
                // neck.
                Vector3 side = new Vector3(smooth[i].z, 0, -smooth[i].x).normalized;
                Vector3 up = Vector3.Cross(side, tangent).normalized;
                for (int j = 0; j < 20; j++)
                {
                    float a = j * Mathf.PI * 2 / 20;
                    v.Add(smooth[i] + side * Mathf.Cos(a) * horizontal + up * Mathf.Sin(a) * vertical);
                    uv.Add(new Vector2(j / 20f, (float)i / (smooth.Length - 1)));
                    if (i == center) continue;
                    int p = (i - center) * 20 + j, q = (i - center) * 20 + (j + 1) % 20;
                    // Each ring of 20 vertices is joined to the one before it; the first selected
                    // ring only adds vertices.
                    t.AddRange(new[] { p - 20, p, q - 20, p, q, q - 20 });
                }
            }
            // Both ends are capped with fans to centre vertices at the first and last selected
            // samples, so partial stripes are closed solids.
            int near = v.Count;
            v.Add(smooth[center]);
            int far = v.Count;
            v.Add(smooth[end]);
            uv.Add(Vector2.zero);
            uv.Add(Vector2.one);
            for (int j = 0; j < 20; j++)
            {
                int q = (j + 1) % 20;
                int lastRing = (end - center) * 20;
                t.AddRange(new[] { near, j, q, far, lastRing + q, lastRing + j });
            }
            return Flat(name, parent, v, t, uv, mat);
        }

        /// <summary>
        /// Catmull-Rom resampling with 8 points per segment: n points give (n - 1) * 8 + 1 points,
        /// so a 7-point hose becomes 49. End segments reuse the end point as their outer neighbour.
        /// </summary>
        private static Vector3[] Spline(params Vector3[] points)
        {
            List<Vector3> v = new List<Vector3>();
            for (int i = 0; i < points.Length - 1; i++)
            {
                // Clamping the neighbour indices makes the first and last segments use the end
                // points twice, so the curve starts and ends on them.
                Vector3 a = points[Mathf.Max(i - 1, 0)], b = points[i],
                    c = points[i + 1], d = points[Mathf.Min(i + 2, points.Length - 1)];
                for (int j = 0; j < 8; j++)
                {
                    float t = j / 8f, t2 = t * t, t3 = t2 * t;
                    // Catmull-Rom interpolation.
                    v.Add(.5f * (2 * b + (c - a) * t + (2 * a - 5 * b + 4 * c - d) * t2
                        + (3 * b - a - 3 * c + d) * t3));
                }
            }
            // The loop stops at t = 7/8 in each segment, so the last input point is appended to
            // finish the curve.
            v.Add(points[points.Length - 1]);
            return v.ToArray();
        }

        /// <summary>
        /// Builds the head ellipsoid, two freckles marked as contact decorations, and a surface
        /// recipe made of four capsules that fill the head's outline.
        /// </summary>
        private void Head()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Head);
            Box(Hex.HeadFieldObject, parent, HatFit.HeadCenter, HatFit.HeadSize, ink);
            Material freckleInk = M(Hex.Freckle, .6f);
            foreach (float side in new[] { -1f, 1f })
                Box(Hex.HeadFreckleObject, parent, V(side * .115f, 1.38f, .271f), V(.055f, .135f, .035f), freckleInk)
                    .gameObject.AddComponent<WearableContactDecoration>();
            // The capsule recipe sits on the head region root, with each capsule anchored to that
            // same transform.
            var head = parent.gameObject.AddComponent<WearableSurfaceRecipe>();
            Vector3[] grain = { Vector3.right, Vector3.up, new Vector3(1, 1, 0).normalized,
                new Vector3(1, -1, 0).normalized };
            head.capsules = new WearableSurfaceRecipe.Capsule[grain.Length];
            // Capsule radius is half the head's depth minus .005, so the capsules stay just inside
            // the front and back of the head.
            float inset = HatFit.HeadSize.z * .5f - .005f;
            for (int i = 0; i < grain.Length; i++)
            {
                // The four capsule axes run horizontal, vertical and along both diagonals, and
                // reach to the head's half-size minus the radius, so the capsule ends stay within
                // the head's extent.
                Vector3 offset = Vector3.Scale(grain[i], new Vector3(
                    HatFit.HeadSize.x * .5f - inset, HatFit.HeadSize.y * .5f - inset, 0));
                head.capsules[i] = new WearableSurfaceRecipe.Capsule
                {
                    anchor = parent, a = HatFit.HeadCenter - offset,
                    b = HatFit.HeadCenter + offset, radius = inset,
                };
            }
        }

        /// <summary>
        /// The renamed material is the cached instance, so the hat and robe share one material
        /// under this name.
        /// </summary>
        private Material WizardCloth()
        {
            Material cloth = M(Hex.WizardCloth, .18f, 0, Hex.FacePaintTexture);
            cloth.name = Hex.WizardClothMaterial;
            return cloth;
        }

        /// <summary>
        /// Builds the robe and its details. The robe mesh must exist before any Skull call, because
        /// every later detail is placed on the front of that surface.
        /// </summary>
        private void Wizard()
        {
            Header header;
            Transform parent = H(CosmeticPresentationRig.Region.Body);
            Material cloth = WizardCloth();
            Material trim = M(Hex.WizardTrim, .24f, 0, Hex.FacePaintTexture);
            // A vertical 7-point spline with radii from .46 to .26, narrowing toward the
            // shoulders, and a wave of ±3.5 percent.
            Transform robe = RadiusCape(Hex.WizardRobeObject, parent, Vector3.zero,
                new[] { V(0, .25f, 0), V(0, .3f, 0), V(0, .42f, 0), V(0, .64f, 0), V(0, .85f, 0), V(0, 1.02f, 0), V(0, 1.1f, 0) },
                new[] { .46f, .51f, .5f, .45f, .41f, .36f, .26f }, cloth, .035f);
            RadiusCape(Hex.WizardHemBandObject, parent, Vector3.zero, new[] { V(0, .28f, 0), V(0, .325f, 0) },
                new[] { .526f, .533f }, trim, .035f);
            RadiusCape(Hex.WizardHemLineObject, parent, Vector3.zero, new[] { V(0, .365f, 0), V(0, .378f, 0) },
                new[] { .514f, .512f }, trim, .035f);
            Material belt = M(Hex.YellowCloth, .22f, 0, Hex.WeaveTexture);
            RadiusCape(Hex.WizardBeltObject, parent, Vector3.zero, new[] { V(0, .585f, 0), V(0, .66f, 0) },
                new[] { .476f, .462f }, belt, .035f);
            // Sleeves use the cape-shape name, so each gets an open, thickened cuff; the fitted
            // mitten sits near its end.
            foreach (float side in new[] { -1f, 1f })
            {
                RadiusCape(Hex.CapeShapeObject, parent, V(side * .29f, .98f, 0),
                    new[] { Vector3.zero, V(side * .07f, -.065f, .018f), V(side * .16f, -.16f, .043f),
                        V(side * .235f, -.255f, .065f), V(side * .265f, -.295f, .075f) },
                    new[] { .085f, .12f, .135f, .12f, .11f }, cloth, .014f);
                // sign is the side, so the mitten code puts each thumb on its own side of the
                // hand.
                Mitten(parent, V(side * .565f, .61f, .09f), ink, side, true);
            }

            // The robe surface is sampled so the details below sit on it.
            Mesh robeMesh = robe.GetComponent<MeshFilter>().sharedMesh;
            // Vertices and triangles are copied out of the robe mesh into the Header used by every
            // Skull call below.
            header.rv = robeMesh.vertices;
            header.rt = robeMesh.triangles;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            // A 13 by 13 grid over x from -.33 to -.17 and y from .405 to .555, each point pushed
            // onto the robe's front plus .003, so the patch follows the robe's curve.
            for (int row = 0; row <= 12; row++)
                for (int col = 0; col <= 12; col++)
                {
                    // Skull throws if a point falls outside the robe in the XY view, so these
                    // ranges must stay inside the robe outline.
                    v.Add(Skull(Mathf.Lerp(-.33f, -.17f, col / 12f), Mathf.Lerp(.405f, .555f, row / 12f), .003f, ref header));
                    uv.Add(new Vector2(col / 12f, row / 12f));
                    if (col == 12 || row == 12) continue;
                    int q = row * 13 + col;
                    t.AddRange(new[] { q, q + 1, q + 12 + 1, q + 1, q + 12 + 2, q + 12 + 1 });
                }
            Flat(Hex.WizardPatchObject, parent, v, t, uv, trim);
            // Five pairs of short stitch rods run up the patch every .03; each pair leans in
            // mirrored directions around x = -.25.
            for (int i = 0; i < 5; i++)
                foreach (float side in new[] { -1f, 1f })
                {
                    float x = -.25f + side * .075f;
                    float y = .42f + i * .03f;
                    Poly(Hex.WizardPatchStitchObject, parent, ivory, .0025f,
                        Skull(x - side * .007f, y - .004f, .007f, ref header),
                        Skull(x + side * .007f, y + .004f, .007f, ref header));
                }
            Material brass = M(Hex.Brass, .3f, .45f);
            Material cord = M(Hex.WizardCord, .25f);
            // The lacing is split into an upper and a lower run with the buckle between them.
            Poly(Hex.WizardLacingObject, parent, cord, .006f, Skull(-.07f, .96f, .004f, ref header),
                Skull(-.075f, .84f, .004f, ref header), Skull(-.08f, .675f, .004f, ref header));
            Poly(Hex.WizardLacingObject, parent, cord, .006f, Skull(-.083f, .57f, .004f, ref header),
                Skull(-.088f, .48f, .004f, ref header), Skull(-.09f, .395f, .004f, ref header));
            // Two clasps step down by .13, tilted 7 and -9 degrees.
            for (int i = 0; i < 2; i++)
                Box(Hex.WizardClaspObject, parent, Skull(-.075f, .895f - i * .13f, .026f, ref header),
                    V(.15f, .052f, .05f), brass).localRotation = Quaternion.Euler(0, 0, i == 1 ? -9 : 7);
            RoundedBox(Hex.WizardBuckleObject, parent, Skull(-.08f, .622f, .03f, ref header), V(.12f, .105f, .03f), .012f, brass);
            RoundedBox(Hex.WizardPouchObject, parent, Skull(.33f, .525f, .045f, ref header), V(.15f, .15f, .075f), .03f, belt)
                .localRotation = Quaternion.Euler(0, 44, 0);
            RoundedBox(Hex.WizardPouchFlapObject, parent, Skull(.33f, .575f, .062f, ref header), V(.16f, .06f, .085f), .025f,
                M(Hex.PouchLeather, .22f, 0, Hex.WeaveTexture)).localRotation = Quaternion.Euler(0, 44, 0);
            Box(Hex.WizardPouchButtonObject, parent, Skull(.33f, .55f, .092f, ref header), Vector3.one * .03f, brass);
        }

        /// <summary>
        /// Builds the pointed hat on a pivot at head-top height; the comet variant has a shorter
        /// cone and its own brim colour, plus a star and trail, while the plain variant has a
        /// longer bent tip with a tassel.
        /// </summary>
        private void WizardHat(bool comet = false)
        {
            Transform parent = H(CosmeticPresentationRig.Region.Headwear);
            Material cloth = comet ? M(Hex.CometCloth, .18f, 0, Hex.FacePaintTexture) : WizardCloth();
            Transform hat = Pivot(Hex.WizardHatPivot, parent, V(0, 1.54f, 0));
            // Both cones start upright and bend toward negative x; the plain cone's extra points
            // carry its tip down to where the tassel hangs.
            if (comet)
            {
                RadiusCape(Hex.WizardHatBrimObject, hat, Vector3.zero,
                    new[] { V(0, -.018f, 0), V(0, 0, 0), V(0, .045f, 0), V(0, .072f, 0) },
                    new[] { .55f, .63f, .6f, .34f }, M(Hex.CometBrim, .18f, 0, Hex.FacePaintTexture), .018f);
                RadiusCape(Hex.WizardHatConeObject, hat, Vector3.zero,
                    new[] { V(0, .04f, 0), V(.01f, .19f, 0), V(-.025f, .36f, 0), V(-.1f, .52f, 0),
                        V(-.24f, .62f, .015f), V(-.39f, .59f, .03f) },
                    new[] { .335f, .3f, .245f, .15f, .082f, .008f }, cloth, .013f);
            }
            else
            {
                RadiusCape(Hex.WizardHatBrimObject, hat, Vector3.zero,
                    new[] { V(0, -.034f, 0), V(0, -.012f, 0), V(0, .034f, 0), V(0, .074f, 0) },
                    new[] { .585f, .655f, .61f, .34f }, cloth, .032f);
                RadiusCape(Hex.WizardHatConeObject, hat, Vector3.zero,
                    new[] { V(0, .04f, 0), V(.012f, .19f, 0), V(-.02f, .35f, 0), V(-.1f, .5f, 0),
                        V(-.225f, .6f, .015f), V(-.35f, .605f, .03f), V(-.435f, .545f, .04f), V(-.46f, .455f, .045f) },
                    new[] { .335f, .3f, .245f, .168f, .108f, .07f, .044f, .012f }, cloth, .016f);
                Poly(Hex.WizardTasselCordObject, hat, M(Hex.WizardCord, .25f), .006f,
                    V(-.46f, .46f, .045f), V(-.462f, .385f, .045f));
                Box(Hex.WizardTasselObject, hat, V(-.462f, .345f, .045f), Vector3.one * .092f, Emit(Hex.TasselGlow, .9f));
                RadiusRing(Hex.WizardTasselRingObject, hat, V(-.462f, .378f, .045f), .022f, .011f, M(Hex.Brass, .4f, .5f));
            }
            RadiusCape(Hex.WizardHatBandObject, hat, Vector3.zero, new[] { V(0, .08f, 0), V(.008f, .15f, 0) },
                new[] { .345f, .335f }, M(Hex.WizardTrim, .25f, 0, Hex.FacePaintTexture), .007f);
            RoundedBox(Hex.WizardHatBuckleObject, hat, V(.065f, .115f, .325f),
                comet ? V(.085f, .07f, .025f) : V(.115f, .092f, .03f), .012f, M(Hex.Brass, .4f, .5f));
            // Only the comet hat moves: the whole hat sways and the star orbits, while the three
            // trail spheres stay fixed under the hat pivot.
            if (comet)
            {
                Mark(hat, ArtStudyMotion.Movement.GentleSway);
                Transform star = Box(Hex.CometObject, hat, V(.48f, .28f, 0), Vector3.one * .13f, ivory);
                Mark(star, ArtStudyMotion.Movement.Orbit);
                for (int i = 0; i < 3; i++)
                    Box(Hex.CometTrailObject, hat, V(-.1f + i * .075f, .23f + i * .065f, .28f - i * .025f),
                        Vector3.one * .035f, ivory);
            }
        }

        /// <summary>
        /// Builds the collar, a tilted scarf ring, a front tail with two stripes and fringe, and a
        /// flattened back piece.
        /// </summary>
        private void WizardSash()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Neckwear);
            Material mat = M(Hex.WizardTrim, .18f, 0, Hex.FacePaintTexture);
            // The collar path is vertical from 1.045 to 1.195 and wider in the middle.
            RadiusCape(Hex.WizardCollarObject, parent, Vector3.zero,
                new[] { V(0, 1.045f, 0), V(0, 1.08f, 0), V(0, 1.165f, 0), V(0, 1.195f, 0) },
                new[] { .3f, .355f, .345f, .285f }, mat, .014f);
            RadiusRing(Hex.WizardScarfRingObject, parent, V(.01f, 1.12f, 0), .325f, .058f, mat, Quaternion.Euler(6, 0, -8));
            // After its first point the tail path follows CollarPoint, stepping down while its
            // radius grows from .35 to .434.
            Vector3[] path = { V(.19f, 1.135f, .235f), CollarPoint(1.035f, .35f), CollarPoint(.95f, .382f),
                CollarPoint(.87f, .405f), CollarPoint(.8f, .422f), CollarPoint(.745f, .434f) };
            Transform tail = Pivot(Hex.WizardScarfTailPivot, parent, Vector3.zero);
            Curve(Hex.WizardScarfTailObject, tail, path, .092f, .03f, mat, 0f, 1f);
            // Stripes reuse the tail path with a section .005 larger, so they cover the tail over
            // the selected ranges.
            Curve(Hex.WizardScarfStripeObject, tail, path, .097f, .035f, ivory, .76f, .82f);
            Curve(Hex.WizardScarfStripeObject, tail, path, .097f, .035f, ivory, .87f, .93f);
            // Five fringe rods are spread .036 apart around the tail's last point; odd-numbered
            // rods are .01 longer.
            for (int i = 0; i < 5; i++)
            {
                Vector3 root = path[path.Length - 1] + V((i - 2) * .036f, .006f, 0);
                Poly(Hex.WizardScarfFringeObject, tail, mat, .011f, root,
                    root + V((i - 2) * .005f, -.062f - i % 2 * .01f, .004f));
            }
            // The back piece is squashed to 32 percent depth, making the round cape section flat
            // like cloth.
            RadiusCape(Hex.WizardScarfBackObject, parent, V(.18f, 1.1f, -.29f),
                new[] { Vector3.zero, V(.025f, -.12f, -.03f), V(-.025f, -.28f, -.055f), V(.02f, -.48f, -.045f) },
                new[] { .09f, .095f, .08f, .075f }, mat, .012f).localScale = V(1, 1, .32f);
        }

        /// <summary>
        /// Plain body: an ellipsoid torso, two arms tilted 24 degrees outward, and the default
        /// mittens.
        /// </summary>
        private void Costume()
        {
            Transform body = H(CosmeticPresentationRig.Region.Body);
            Box(Hex.TorsoObject, body, V(0, .77f, 0), V(.75f, .85f, .49f), ink);
            foreach (float side in new[] { -1f, 1f })
            {
                Box(Hex.ArmObject, body, V(side * .41f, .82f, 0), V(.25f, .46f, .28f), ink)
                    .localRotation = Quaternion.Euler(0, 0, side * 24);
                Mitten(body, V(side * .48f, .64f, .055f), ink, side);
            }
        }

        /// Mitten with a thumb; mirrored hands differ only in thumb placement.
        private void Mitten(Transform root, Vector3 pos, Material mat, float sign, bool fitted = false)
        {
            // Each mitten has its own pivot, so all its parts move with pos. The thumb sits at
            // -sign on x, so with sign +1 it goes toward -x. Fitted mittens add an extra sphere
            // behind the hand, are slightly smaller, and have no seam rods.
            Transform g = Pivot(Hex.PawObject, root, pos);
            if (fitted) Box(Hex.SoleLiftObject, g, V(-sign * .01f, .085f, -.012f),
                V(.15f, .15f, .15f), mat);
            Box(Hex.HandObject, g, Vector3.zero, fitted ? V(.205f, .215f, .2f) : V(.21f, .22f, .21f), mat);
            Box(Hex.ThumbObject, g, V(-sign * (fitted ? .08f : .095f), .025f, .05f),
                fitted ? V(.075f, .105f, .09f) : V(.085f, .12f, .105f), mat);
            if (!fitted)
                for (int i = 0; i < 3; i++)
                    Poly(Hex.SweepSeamObject, g, M(Hex.ShallowBlue, .25f), .004f,
                        new Vector3((i - 1) * .041f, -.065f, .09f), new Vector3((i - 1) * .041f, -.018f, .1f));
        }

        /// <summary>
        /// Builds two feet, each on its own pivot. sneakers gives teal uppers with ivory sole, toe
        /// and trim; space gives all-ivory shoes and ankle; with neither flag the shoes are yellow
        /// cloth on a paprika sole. Sneakers is checked first when choosing the upper colour.
        /// </summary>
        private void Shoes(bool sneakers, bool space = false)
        {
            Transform feet = H(CosmeticPresentationRig.Region.Footwear);
            foreach (float side in new[] { -1f, 1f })
            {
                Transform foot = Pivot(Hex.FootPivot, feet, V(side * .21f, 0, .045f));
                Box(Hex.FootOddmentObject, foot, V(0, .36f, -.03f), V(.26f, .33f, .28f),
                    space ? ivory : ink);
                // M returns cached materials, so calling it inside the loop does not make one
                // material per foot.
                Material bright = sneakers ? teal : space ? ivory : M(Hex.YellowCloth, .22f, 0, Hex.WeaveTexture);
                RoundedBox(Hex.SandalSoleObject, foot, V(0, .1f, .07f), V(.34f, .12f, .48f), .04f,
                    sneakers || space ? ivory : M(Hex.Paprika, .25f));
                RoundedBox(Hex.ShoeBodyObject, foot, V(0, .22f, .03f), V(.3f, .23f, .4f), .07f, bright);
                RoundedBox(Hex.ShoeToeObject, foot, V(0, .185f, .185f), V(.3f, .13f, .14f), .055f,
                    sneakers || space ? ivory : bright);
                if (sneakers)
                {
                    for (int i = 0; i < 3; i++)
                        Poly(Hex.ShoeStripeObject, foot, ivory, .012f, V(-.086f, .28f + i * .026f, .115f - i * .04f),
                            V(.086f, .28f + i * .026f, .105f - i * .04f));
                    RadiusRing(Hex.ShoeCollarObject, foot, V(0, .34f, -.045f), .125f, .018f, ivory);
                    Poly(Hex.ShoeSideStripeObject, foot, ivory, .013f,
                        V(side * .153f, .15f, -.105f), V(side * .155f, .21f, .095f));
                }
                // Six stitch rods .055 apart run across the front of every shoe, whatever the
                // style.
                for (int i = 0; i < 6; i++)
                    Poly(Hex.ShoeStitchObject, foot, M(Hex.FlaxInk, .25f), .0035f,
                        V(-.14f + i * .055f, .075f, .301f), V(-.14f + i * .055f, .11f, .301f));
            }
        }

        /// <summary>
        /// Builds a rounded shirt, sleeves on tilted pivots ending in cuffs and mittens, straps, a
        /// waistband, a placket with buttons, a mirrored letter badge and a collar ring.
        /// </summary>
        private void Suspenders()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Body);
            Material mat = M(Hex.SpinachGreen, .18f, 0, Hex.WeaveTexture);
            RoundedBox(Hex.SuspenderTorsoObject, parent, V(0, .81f, 0), V(.72f, .68f, .49f), .13f, mat);

            foreach (float side in new[] { -1f, 1f })
            {
                // The pivot sits at the shoulder and is rotated 24 degrees outward, so the sleeve,
                // cuffs and mitten placed along its negative Y axis hang from it.
                Transform arm = Pivot(Hex.CapeShapeObject, parent, V(side * .39f, 1.02f, 0));
                arm.localRotation = Quaternion.Euler(0, 0, side * 24);
                Box(Hex.SuspenderSleeveObject, arm, V(0, -.17f, 0), V(.25f, .49f, .3f), mat);
                RadiusRing(Hex.SuspenderCuffObject, arm, V(0, -.35f, 0), .115f, .027f, ivory);
                RadiusRing(Hex.SuspenderCuffLineObject, arm, V(0, -.325f, 0), .118f, .009f, ink);
                Mitten(arm, V(0, -.46f, .03f), ink, side);
                Poly(Hex.SuspenderStrapObject, parent, ivory, .011f,
                    V(side * .24f, .6f, .251f), V(side * .29f, .75f, .24f));
            }

            RoundedBox(Hex.SuspenderWaistbandObject, parent, V(0, .515f, .015f), V(.66f, .09f, .46f), .035f, ivory);
            Poly(Hex.SuspenderWaistLineObject, parent, ink, .009f, V(-.28f, .516f, .25f), V(.28f, .516f, .25f));
            Poly(Hex.SuspenderPlacketObject, parent, ivory, .013f, V(-.055f, .55f, .254f), V(-.055f, 1.1f, .23f));
            for (int i = 0; i < 5; i++)
                Box(Hex.SuspenderButtonObject, parent, V(-.055f, .62f + i * .09f, .27f), Vector3.one * .027f, gold);
            Transform letter = Pivot(Hex.SuspenderLetterPivot, parent, V(.115f, .91f, .257f));
            // The badge pivot is mirrored on x, so the shapes below, drawn toward +x, extend
            // toward -x on the figure.
            letter.localScale = V(-1, 1, 1);
            Poly(Hex.SuspenderLetterObject, letter, ivory, .025f,
                V(.12f, .09f, 0), V(0, .09f, 0), V(0, -.1f, 0), V(.12f, -.1f, 0));
            Poly(Hex.SuspenderLetterBarObject, letter, ivory, .025f, V(0, 0, 0), V(.09f, 0, 0));
            Poly(Hex.SuspenderLetterInlayObject, letter, teal, .013f,
                V(.12f, .09f, .015f), V(0, .09f, .015f), V(0, -.1f, .015f), V(.12f, -.1f, .015f));
            Poly(Hex.SuspenderLetterInlayObject, letter, teal, .013f, V(0, 0, .015f), V(.09f, 0, .015f));
            RadiusRing(Hex.SuspenderCollarObject, parent, V(0, 1.115f, 0), .25f, .035f, ivory);
        }

        /// <summary>
        /// Builds the suit, arms with cuff rings and orange mittens, side hoses, a chest panel with
        /// screen, pulse line and dials, a hose that loops to the back, and a back tank.
        /// </summary>
        private void Astronaut()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Body);
            RoundedBox(Hex.DiverSuitObject, parent, V(0, .81f, 0), V(.76f, .71f, .55f), .15f, ivory);
            foreach (float side in new[] { -1f, 1f })
            {
                Transform arm = Pivot(Hex.DiverArmPivot, parent, V(side * .37f, .98f, 0));
                arm.localRotation = Quaternion.Euler(0, 0, side * 22);
                Box(Hex.DiverShoulderObject, arm, V(0, -.045f, 0), V(.31f, .32f, .34f), teal);
                Box(Hex.DiverSleeveObject, arm, V(0, -.22f, 0), V(.26f, .34f, .28f), ivory);
                for (int i = 0; i < 3; i++)
                    RadiusRing(Hex.DiverCuffRingObject, arm, V(0, -.25f - i * .035f, 0), .13f, .018f, ink);
                Mitten(arm, V(0, -.44f, .03f), orange, side);
                Poly(Hex.DiverHoseObject, parent, orange, .04f,
                    V(side * .22f, 1.11f, .22f), V(side * .28f, .93f, .27f), V(side * .25f, .54f, .23f));
            }
            RoundedBox(Hex.DiverChestPanelObject, parent, V(0, .82f, .295f), V(.37f, .27f, .055f), .03f, teal);
            RoundedBox(Hex.DiverScreenObject, parent, V(-.05f, .84f, .33f), V(.18f, .12f, .018f), .015f, ink);
            Poly(Hex.DiverPulseObject, parent, Emit(Hex.PulseGreen, 1f), .006f, V(-.12f, .84f, .344f),
                V(-.08f, .84f, .344f), V(-.06f, .87f, .344f), V(-.035f, .81f, .344f), V(-.01f, .84f, .344f));
            for (int i = 0; i < 3; i++)
                Box(Hex.DiverDialObject, parent, V(.105f, .9f - i * .072f, .33f), Vector3.one * .04f, i == 0 ? orange : gold);
            // The hose loop is a Spline-smoothed path from the panel, around the left side at x
            // -.385, to the tank at the back, swept with 12 sides.
            Tube(Hex.DiverHoseLoopObject, parent, Spline(V(-.13f, .7f, .315f), V(-.24f, .6f, .31f), V(-.34f, .52f, .25f),
                V(-.385f, .5f, .08f), V(-.385f, .5f, -.1f), V(-.33f, .54f, -.26f), V(-.22f, .64f, -.34f)),
                new[] { .032f }, orange, 12);
            RoundedBox(Hex.DiverTankObject, parent, V(0, .87f, -.34f), V(.5f, .53f, .25f), .08f, teal);
        }

        /// <summary>
        /// Builds the helmet's rings, glass dome, top valve, glints, rim, a moving fish inside and
        /// nine bubbles.
        /// </summary>
        private void DiverHelmet()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Headwear);
            RadiusRing(Hex.HelmetCollarObject, parent, V(0, 1.12f, 0), .37f, .055f, gold);
            RadiusRing(Hex.HelmetSealObject, parent, V(0, 1.17f, 0), .39f, .026f, teal);
            Material glass = Glass(Hex.HelmetGlass, .105f);
            // The dome uses a nearly clear glass material (alpha .105) and casts no shadow, so it
            // does not darken the head below it.
            Box(Hex.HelmetDomeObject, parent, V(0, 1.55f, -.015f), V(1.05f, 1.02f, .95f), glass)
                .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            RadiusRing(Hex.HelmetValveRingObject, parent, V(0, 2.045f, -.015f), .115f, .025f, gold);
            RoundedBox(Hex.HelmetValveObject, parent, V(0, 2.075f, -.015f), V(.13f, .05f, .11f), .02f, teal);
            foreach (float side in new[] { -1f, 1f })
            {
                // Each glint is an arc of 25 points, angles .32 to 2.6 radians from the top, on a
                // circle of about .5 around the dome centre, mirrored by side.
                Vector3[] arc = new Vector3[25];
                for (int i = 0; i < arc.Length; i++)
                {
                    float a = Mathf.Lerp(.32f, 2.6f, i / 24f);
                    arc[i] = V(side * Mathf.Sin(a) * .5f, 1.55f + Mathf.Cos(a) * .49f, .145f);
                }
                Tube(Hex.HelmetGlintObject, parent, arc, new[] { .008f }, Emit(Hex.GlintWhite, .45f));
            }
            // The rim ring is squashed to 89 percent depth to follow the dome, which is shallower
            // than it is wide.
            RadiusRing(Hex.HelmetRimObject, parent, V(0, 1.795f, -.015f), .427f, .014f, M(Hex.HelmetSteel, .8f))
                .localScale = V(1, 1, .89f);

            // The fish parts sit under one pivot, so the Fish motion moves them together.
            Transform fish = Pivot(Hex.FishPivot, parent, V(.1f, 1.805f, .21f));
            Mark(fish, ArtStudyMotion.Movement.Fish);
            fish.gameObject.AddComponent<WearableContactDecoration>();
            Box(Hex.FishBodyObject, fish, Vector3.zero, V(.27f, .145f, .105f), orange);
            Box(Hex.FishBellyObject, fish, V(.025f, -.028f, .025f), V(.18f, .08f, .08f), M(Hex.FishBelly, .5f));
            Box(Hex.FishTailUpperObject, fish, V(-.16f, .045f, 0), V(.1f, .13f, .035f), orange)
                .localRotation = Quaternion.Euler(0, 0, 35);
            Box(Hex.FishTailLowerObject, fish, V(-.16f, -.04f, 0), V(.1f, .11f, .035f), orange)
                .localRotation = Quaternion.Euler(0, 0, -35);
            Box(Hex.FishEyeObject, fish, V(.087f, .025f, .046f), Vector3.one * .059f, ivory);
            Box(Hex.FishPupilObject, fish, V(.1f, .025f, .07f), Vector3.one * .026f, ink);
            Box(Hex.FishMouthObject, fish, V(.14f, -.013f, 0), V(.039f, .038f, .048f), M(Hex.FishLip, .25f));

            Material bubbleGlass = Glass(Hex.BubbleGlass, .4f);
            // Bubble layout comes from the index: even i go left, size cycles with i % 3, and
            // height with i % 4. For i = 5: right side, size .04, x .37, y 1.58.
            for (int i = 0; i < 9; i++)
            {
                float side = i % 2 == 0 ? -1 : 1;
                float size = .022f + i % 3 * .009f;
                Transform bubble = Box(Hex.BubbleObject, parent,
                    V(side * (.32f + .025f * (i % 3)), 1.49f + i % 4 * .09f, .16f), Vector3.one * size, bubbleGlass);
                Mark(bubble, ArtStudyMotion.Movement.Bubble, i * .47f);
                bubble.gameObject.AddComponent<WearableContactDecoration>();
            }
        }

        /// <summary>
        /// Builds a swaying cap: a generated dome, a flat gill disc, 64 gill lines and 17 spots on
        /// the dome surface.
        /// </summary>
        private void MushroomCap()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Headwear);
            Transform cap = Pivot(Hex.MushroomCapPivot, parent, V(0, 1.57f, 0));
            Mark(cap, ArtStudyMotion.Movement.Sway);
            List<Vector3> weighted = new List<Vector3>();
            List<int> faces = new List<int>();
            List<Vector2> textureMap = new List<Vector2>();
            // The dome is 19 rings from centre to edge by 81 vertices around; the extra vertex
            // repeats the seam for UVs.
            int sleeve = 80;
            for (int v = 0; v <= 18; v++)
                for (int u = 0; u <= sleeve; u++)
                {
                    float t = v / 18f, a = u * Mathf.PI * 2 / sleeve;
                    float r = .79f * t;
                    // Height is .48 at the centre and falls to 0 at the edge (t = 1), with a
                    // five-lobed ripple that grows toward the edge up to ±.012.
                    float belly = .48f * Mathf.Pow(1 - t * t, .7f) + Mathf.Sin(a * 5 + t) * .012f * t;
                    weighted.Add(V(Mathf.Cos(a) * r, belly, Mathf.Sin(a) * r));
                    // UVs are a top-down projection of the disc, centred at (.5, .5).
                    textureMap.Add(new Vector2(t * Mathf.Cos(a) * .5f + .5f,
                        t * Mathf.Sin(a) * .5f + .5f));
                    if (v == 18 || u == sleeve) continue;
                    int p = v * (sleeve + 1) + u;
                    faces.Add(p); faces.Add(p + 1); faces.Add(p + sleeve + 1);
                    faces.Add(p + 1); faces.Add(p + sleeve + 2); faces.Add(p + sleeve + 1);
                }
            Flat(Hex.MushroomCapObject, cap, weighted, faces, textureMap,
                M(Hex.CapRed, .28f, 0, Hex.WeaveTexture));
            Box(Hex.MushroomGillObject, cap, V(0, .012f, 0), V(1.56f, .15f, 1.56f), ivory);
            for (int i = 0; i < 64; i++)
            {
                float a = i * Mathf.PI * 2 / 64;
                Poly(Hex.MushroomGillLineObject, cap, M(Hex.Spore, .25f), .007f,
                    V(Mathf.Cos(a) * .27f, -.06f, Mathf.Sin(a) * .27f),
                    V(Mathf.Cos(a) * .6f, -.038f, Mathf.Sin(a) * .6f),
                    V(Mathf.Cos(a) * .755f, .008f, Mathf.Sin(a) * .755f));
            }
            // Spots are placed at steps of about the golden angle (2.39996 radians), with radius
            // growing by the square root of i, which spreads them evenly; the largest radius is
            // about .67, inside the .79 edge.
            for (int i = 0; i < 17; i++)
            {
                // Each spot's height uses the dome formula at its radius plus .009 and is tilted
                // toward its outward direction, so it lies on the cap.
                float angle = i * 2.39996f;
                float radius = .13f + Mathf.Sqrt(i / 17f) * .56f;
                Vector3 spot = V(Mathf.Cos(angle) * radius,
                    .48f * Mathf.Pow(1 - radius * radius / (.79f * .79f), .7f) + .009f, Mathf.Sin(angle) * radius);
                Box(Hex.MushroomSpotObject, cap, spot, V(.105f + (i % 3) * .026f, .024f, .11f + (i % 2) * .04f), ivory)
                    .localRotation = Quaternion.FromToRotation(Vector3.up, V(spot.x, .55f, spot.z).normalized);
            }
        }

        /// <summary>
        /// Despite its name this builds the loaf outfit: a rounded torso, arms, mittens, straps
        /// with buckles, a waist piece, crumbs and a headband ring.
        /// </summary>
        private void Sun()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Body);
            Material loaf = M(Hex.ShoreBrown, .12f, 0, Hex.WeaveTexture);
            RoundedBox(Hex.LoafTorsoObject, parent, V(0, .77f, 0), V(.74f, .69f, .51f), .15f, loaf);
            foreach (float side in new[] { -1f, 1f })
            {
                Box(Hex.LoafArmObject, parent, V(side * .37f, .94f, 0), V(.28f, .41f, .31f), ivory)
                    .localRotation = Quaternion.Euler(0, 0, side * 22);
                Mitten(parent, V(side * .48f, .7f, .04f), loaf, side);
                Poly(Hex.LoafUpperGreaveObject, parent, M(Hex.Crust, .2f, 0, Hex.WeaveTexture), .035f,
                    V(side * .22f, 1.105f, .19f), V(side * .22f, .85f, .26f));
                Box(Hex.LoafBuckleObject, parent, V(side * .22f, .87f, .285f), V(.1f, .1f, .028f), gold);
                for (int z = -1; z <= 1; z += 2)
                    Box(Hex.LoafSlotObject, parent, V(side * .22f + z * .012f, .87f, .303f),
                        Vector3.one * .009f, ink);
            }
            RoundedBox(Hex.LoafWaistCenterObject, parent, V(.22f, .6f, .27f), V(.24f, .23f, .09f), .026f,
                M(Hex.LoafWaist, .2f, 0, Hex.WeaveTexture));
            RoundedBox(Hex.LoafCrustyButtonObject, parent, V(.22f, .67f, .324f), V(.25f, .1f, .025f), .02f,
                M(Hex.CandyYellow, .25f));
            // Crumb x comes from sin(i * 7.13) * .31 and y wraps through a .32 band starting at
            // .49; for i = 5, y is .49 + .075 = .565. Even crumbs use the loaf material.
            for (int i = 0; i < 35; i++)
            {
                float x = Mathf.Sin(i * 7.13f) * .31f;
                float y = .49f + Mathf.Repeat(i * .079f, .32f);
                Box(Hex.LoafCrumbObject, parent, V(x, y, .25f), V(.05f, .04f, .025f), i % 2 == 0 ? loaf : M(Hex.Crumb, .25f));
            }
            RadiusRing(Hex.LoafHeadbandObject, parent, V(0, 1.105f, 0), .25f, .038f, ivory);
        }

        /// <summary>
        /// Builds a slice band on a swaying pivot and a dome that does not sway, because the dome
        /// goes on the region root, not on the pivot.
        /// </summary>
        private void BreadSlice()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Headwear);
            Transform band = Pivot(Hex.BreadBandPivot, parent, V(0, 1.58f, -.18f));
            Mark(band, ArtStudyMotion.Movement.Sway);
            // The dome's depth is squashed to 86 percent and it gets wave 0, so its rings are true
            // ellipses.
            RadiusCape(Hex.BreadDomeObject, parent, Vector3.zero, new[] { V(0, 1.54f, 0), V(0, 1.64f, 0), V(0, 1.73f, 0) },
                new[] { .28f, .27f, .08f }, M(Hex.BreadCrust, .28f), 0f).localScale = V(1, 1, .86f);
            Material crust = M(Hex.BreadCrust, .35f, 0, Hex.WeaveTexture);
            Material thread = M(Hex.Thread, .42f);
            Material knot = M(Hex.ThreadKnot, .42f);
            // 41 points along an arc from -1.4 to 1.4 radians; thickness peaks mid-band at .265 (t
            // = .5) and drops to .025 at both ends.
            var path = new Vector3[41];
            var sizes = new float[41];
            for (int i = 0; i < path.Length; i++)
            {
                float t = i / 40f, a = Mathf.Lerp(-1.4f, 1.4f, t);
                path[i] = V(Mathf.Sin(a) * .62f, Mathf.Cos(a) * .15f, Mathf.Cos(a) * .2f);
                sizes[i] = .025f + .24f * Mathf.Pow(Mathf.Max(0, Mathf.Sin(t * Mathf.PI)), .7f);
            }
            Tube(Hex.BreadBandObject, band, path, sizes, crust, 24);
            // A thread ring goes on every other point from 2 to 38; points divisible by 6 get the
            // thicker knot material.
            for (int t = 2; t < 39; t += 2)
            {
                Vector3 tan = (path[t + 1] - path[t - 1]).normalized;
                Transform stitch = RadiusRing(Hex.BreadThreadObject, band, path[t],
                    sizes[t] * .985f, t % 6 == 0 ? .018f : .007f,
                    t % 6 == 0 ? knot : thread);
                // RadiusRing lies around local Y, so turning Y onto the path tangent wraps each
                // ring around the band.
                stitch.localRotation = Quaternion.FromToRotation(Vector3.up, tan);
            }
        }

        /// <summary>
        /// Neck ring with a knot in front and two ribbon tails tilted 25 degrees to opposite sides.
        /// </summary>
        private void Bow()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Neckwear);
            RadiusRing(Hex.BowRingObject, parent, V(0, 1.105f, 0), .29f, .057f, ivory);
            Box(Hex.BowKnotObject, parent, V(0, 1.055f, .31f), V(.11f, .12f, .08f), orange);
            foreach (float side in new[] { -1f, 1f })
                RoundedBox(Hex.BowTailObject, parent, V(side * .065f, .95f, .29f), V(.09f, .23f, .025f), .012f, ivory)
                    .localRotation = Quaternion.Euler(0, 0, side * -25);
        }

        /// <summary>
        /// Builds the bin top, a yawed lid, five straps running down from the top centre, and
        /// goggles.
        /// </summary>
        private void BinTop()
        {
            Transform parent = H(CosmeticPresentationRig.Region.Headwear);
            Box(Hex.BinBodyObject, parent, V(0, 1.64f, -.035f), V(.7f, .36f, .63f), M(Hex.BinGreen, .15f, 0, Hex.WeaveTexture));
            RoundedBox(Hex.BinLidObject, parent, V(-.2f, 1.59f, .28f), V(.57f, .036f, .39f), .015f, ink)
                .localRotation = Quaternion.Euler(0, -24, 0);
            // Straps are spread 72 degrees apart, with a larger x radius than z radius, so they
            // follow the bin's oval outline.
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2 / 5;
                Poly(Hex.BinStrapObject, parent, M(Hex.BinStrap, .25f), .005f, V(0, 1.815f, -.035f),
                    V(Mathf.Cos(a) * .24f, 1.76f, Mathf.Sin(a) * .2f - .035f),
                    V(Mathf.Cos(a) * .345f, 1.65f, Mathf.Sin(a) * .3f - .035f));
            }
            // Turning the rings 90 degrees about x makes them face forward like lenses.
            foreach (float side in new[] { -1f, 1f })
                RadiusRing(Hex.GoggleRingObject, parent, V(side * .145f, 1.405f, .285f), .118f, .014f, gold,
                    Quaternion.Euler(90, 0, 0));
            Poly(Hex.GoggleBridgeObject, parent, gold, .012f, V(-.035f, 1.43f, .29f), V(.035f, 1.43f, .29f));
        }

        /// <summary>
        /// Builds the neckwear piece with its wear settings: a wrap ring, a ring of tufts, a
        /// hanging strip, a clip end and a loose cord, each tagged with a WearablePart motion type.
        /// </summary>
        private void Noodle()
        {
            Transform neck = H(CosmeticPresentationRig.Region.Neckwear);
            WearableRecipe recipe = neck.gameObject.AddComponent<WearableRecipe>();
            // The recipe is set before the wrap is built, because the wrap's radius is read from
            // recipe.wrapRadius.
            recipe.radius = .105f; recipe.contactPadding = .02f; recipe.supportedTravel = .05f;
            recipe.path = new[] { V(.24f, 1.18f, .212f), V(.3f, 1.095f, .25f),
                V(.36f, .965f, .27f), V(.37f, .83f, .285f), V(.37f, .74f, .29f) };
            // The wrap's tube thickness equals recipe.radius (.105).
            WearablePart wrap = RadiusRing(Hex.NoodleWrapObject, neck, V(0, 1.18f, 0), recipe.wrapRadius, .105f, green)
                .gameObject.AddComponent<WearablePart>();
            wrap.closedSurface = true; wrap.motion = WearablePart.Motion.SupportedWrap;
            Transform ring = Pivot(Hex.NoodleTuftRingPivot, neck, Vector3.zero);
            ring.gameObject.AddComponent<WearablePart>().motion = WearablePart.Motion.SupportedWrap;
            // 54 tufts at radius .405, each turned by its own angle so it faces outward along the
            // ring.
            for (int i = 0; i < 54; i++)
            {
                float a = i * Mathf.PI * 2 / 54;
                Box(Hex.NoodleTuftObject, ring, V(Mathf.Cos(a) * .405f, 1.195f, Mathf.Sin(a) * .405f),
                    V(.037f, .075f, .026f), M(Hex.PermanentGreen, .1f))
                    .localRotation = Quaternion.Euler(0, -a * Mathf.Rad2Deg, 25);
            }
            // The strap hangs from a rigid chest anchor; sway is the fallback motion.
            Transform hang = Pivot(Hex.NoodleHangPivot, neck, recipe.path[0]);
            // Phase 1 sets this sway apart from the other sways; the motion is also the recipe's
            // fallback.
            Mark(hang, ArtStudyMotion.Movement.Sway, 1);
            // GetComponent finds the ArtStudyMotion that Mark just added, so the fallback is that
            // motion.
            recipe.fallbackMotion = new Behaviour[] { hang.GetComponent<ArtStudyMotion>() };
            float[] stripSizes = { .105f, .105f, .105f, .1029f, .1029f };
            // The path is rebased to start at zero, because the strip is parented to the hang
            // pivot placed at recipe.path[0].
            WearablePart strip = Tube(Hex.NoodleStripObject, hang, recipe.path.Select(p => p - recipe.path[0]).ToArray(),
                stripSizes, green, 20).gameObject.AddComponent<WearablePart>();
            strip.motion = WearablePart.Motion.Flexible;
            strip.sectionRadii = stripSizes;
            // The clip pivot uses the same rebasing, so it sits at the strip's last point.
            Transform clipFit = Pivot(Hex.NoodleClipFitObject, hang, recipe.path[recipe.path.Length - 1] - recipe.path[0]);
            clipFit.gameObject.AddComponent<WearablePart>().motion = WearablePart.Motion.RigidEnd;
            Box(Hex.NoodleClipObject, clipFit, Vector3.zero, V(.3f, .25f, .22f), green);
            foreach (float clip in new[] { -1f, 1f })
            {
                Box(Hex.NoodleClipTabObject, clipFit, V(clip * .078f, .063f, .09f), V(.105f, .12f, .055f), ivory);
                Box(Hex.NoodleClipCavityObject, clipFit, V(clip * .078f + .01f, .065f, .117f), V(.037f, .049f, .017f),
                    ink);
                Box(Hex.NoodleClipSpotObject, clipFit, V(clip * .038f, -.025f, .111f), Vector3.one * .012f, ink);
            }
            Transform cordEnd = Pivot(Hex.NoodleCordEndObject, clipFit, Vector3.zero);
            var cordPart = cordEnd.gameObject.AddComponent<WearablePart>();
            cordPart.motion = WearablePart.Motion.LooseDetail;
            // Only the first three detail points are swept into the cord; a short tab rod ends at
            // the fourth point (.02, -.35, .14).
            cordPart.detailPath = new[] { V(0, -.07f, .1f), V(.015f, -.2f, .15f), V(.06f, -.31f, .14f), V(.02f, -.35f, .14f) };
            cordPart.detailRadius = .04f;
            Tube(Hex.NoodleCordObject, cordEnd, cordPart.detailPath.Take(3).ToArray(),
                new[] { .034f, .029f, .013f }, pink, 12);
            Poly(Hex.NoodleCordTabObject, cordEnd, pink, .012f, V(.06f, -.3f, .14f), V(.02f, -.35f, .14f));
        }

        /// <summary>
        /// Builds the box outfit: a rounded body, head box walls, vent ticks, a smile, tape, ringed
        /// arms with mittens, a star, heart and circle on the body, edge ticks and a swaying tag.
        /// </summary>
        private void CardboardBox()
        {
            Transform body = H(CosmeticPresentationRig.Region.Body);
            Material mat = M(Hex.Cardboard, .12f, 0, Hex.WeaveTexture);
            // The neck-region component goes on the body region root, next to the body parts built
            // here.
            body.gameObject.AddComponent<WearableNeckRegion>();
            RoundedBox(Hex.BoxBodyObject, body, V(0, .8f, 0), V(.78f, .66f, .55f), .015f, mat);

            Transform headwear = H(CosmeticPresentationRig.Region.Headwear);
            foreach (float side in new[] { -1f, 1f })
            {
                RoundedBox(Hex.BoxSideWallObject, headwear, V(side * .371f, 1.42f, -.005f), V(.028f, .64f, .65f), .004f, mat);
                RoundedBox(Hex.BoxFrontCornerObject, headwear, V(side * .32f, 1.41f, .317f), V(.13f, .31f, .03f), .003f, mat);
            }
            RoundedBox(Hex.BoxBackWallObject, headwear, V(0, 1.42f, -.318f), V(.714f, .64f, .024f), .004f, mat);
            RoundedBox(Hex.BoxTopObject, headwear, V(0, 1.728f, -.005f), V(.714f, .024f, .602f), .004f, mat);
            RoundedBox(Hex.BoxFrontBandObject, headwear, V(0, 1.6525f, .317f), V(.77f, .175f, .03f), .003f, mat);
            RoundedBox(Hex.BoxFrontLowerObject, headwear, V(0, 1.1775f, .317f), V(.77f, .155f, .03f), .003f, mat);

            Material tick = M(Hex.BoxInk, .25f);
            // 20 tick columns from -.245 to .245, about .026 apart, each repeated at two heights.
            for (int i = 0; i < 20; i++)
            {
                float x = Mathf.Lerp(-.245f, .245f, i / 19f);
                foreach (float y in new[] { 1.255f, 1.565f })
                    Poly(Hex.BoxVentTickObject, headwear, tick, .002f, V(x, y, .304f), V(x + .003f, y, .33f));
            }
            Poly(Hex.BoxSmileObject, headwear, ink, .012f, V(-.18f, 1.23f, .331f), V(-.1f, 1.19f, .331f), V(.07f, 1.19f, .331f), V(.18f, 1.25f, .331f));

            Material flap = M(Hex.FlapTape, .25f, 0, Hex.WeaveTexture);
            RoundedBox(Hex.BoxTapeObject, headwear, V(-.32f, 1.53f, .339f), V(.075f, .38f, .013f), .002f, flap)
                .localRotation = Quaternion.Euler(0, 0, -5);

            // Arm pivots are tilted 36 degrees outward, with eight metal rings stacked .045 apart
            // down each arm before the mitten.
            foreach (float side in new[] { -1f, 1f })
            {
                Transform arm = Pivot(Hex.BoxArmPivot, body, V(side * .43f, .99f, 0));
                arm.localRotation = Quaternion.Euler(0, 0, side * 36);
                for (int i = 0; i < 8; i++)
                    RadiusRing(Hex.BoxArmRingObject, arm, V(0, -.045f * i, 0), .115f, .025f,
                        M(Hex.ArmMetal, .65f, .72f));
                Mitten(arm, V(0, -.43f, .03f), ink, side);
            }

            Material star = M(Hex.White, .25f);
            Material heart = M(Hex.MushroomWhite, .25f);
            // Six points visit the five star corners in the order 0, 2, 4, 1, 3, 0, drawing a
            // closed five-point star.
            Vector3[] starPoints = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                // The π/2 offset puts the first corner straight up, above the centre at (-.2,
                // .75).
                float a = (i * 2 % 5) * Mathf.PI * 2 / 5 + Mathf.PI / 2;
                starPoints[i] = V(-.2f + Mathf.Cos(a) * .11f, .75f + Mathf.Sin(a) * .11f, .285f);
            }
            Poly(Hex.BoxStarObject, body, star, .009f, starPoints);
            // The heart outline starts and ends at (.2, .57), so the rod closes on itself.
            Poly(Hex.BoxHeartObject, body, heart, .01f, V(.2f, .57f, .285f), V(.09f, .69f, .285f), V(.1f, .75f, .285f), V(.16f, .77f, .285f), V(.2f, .73f, .285f), V(.24f, .77f, .285f), V(.3f, .75f, .285f), V(.31f, .69f, .285f), V(.2f, .57f, .285f));
            RadiusRing(Hex.BoxCircleObject, body, V(.15f, .95f, .283f), .085f, .009f, M(Hex.CircleGreen, .25f), Quaternion.Euler(90, 0, 0));
            for (int i = 0; i < 16; i++)
                Poly(Hex.BoxEdgeTickObject, headwear, M(Hex.BoxInk, .25f), .003f, V(-.35f + i * .047f, 1.725f, .32f), V(-.34f + i * .047f, 1.735f, .325f));

            // The tag pivot sways, so the wire and tag parented to it move together.
            Transform tag = Pivot(Hex.BoxTagPivot, headwear, V(0, 1.74f, 0));
            Mark(tag, ArtStudyMotion.Movement.Sway);
            Poly(Hex.BoxTagWireObject, tag, gold, .014f, Vector3.zero, V(.04f, .2f, 0), V(.16f, .23f, 0), V(.24f, .16f, 0));
            Box(Hex.BoxTagObject, tag, V(.035f, .2f, 0), Vector3.one * .095f, heart);
        }

        /// <summary>
        /// The only builder for the Quack look: a ring and pool, a duck on a pivot with Duck
        /// motion, 12 swaying curls with glowing sparks above them, and 20 floating stars, all
        /// under the effect region.
        /// </summary>
        private void Quack()
        {
            Transform piece = H(CosmeticPresentationRig.Region.Effect);
            Material shell = M(Hex.ShellBlack, .8f, .2f);
            Material cold = Emit(Hex.SparkGlow, .3f);
            RadiusRing(Hex.QuackRingObject, piece, V(0, .16f, 0), .7f, .1f, shell);
            Box(Hex.QuackPoolObject, piece, V(0, .15f, 0), V(1.38f, .08f, 1.1f), shell);
            Transform bird = Pivot(Hex.QuackDuckPivot, piece, V(0, .63f, .04f));
            Mark(bird, ArtStudyMotion.Movement.Duck);
            Material feather = M(Hex.Feather, .56f);
            Box(Hex.QuackBodyObject, bird, Vector3.zero, V(.9f, .68f, .74f), feather);
            Box(Hex.QuackHeadObject, bird, V(0, .5f, .06f), Vector3.one * .58f, feather);
            foreach (float y in new[] { -1f, 1f })
            {
                Box(Hex.QuackWingObject, bird, V(y * .39f, .025f, .04f), V(.19f, .34f, .41f), M(Hex.WingFeather, .5f));
                Box(Hex.QuackEyeObject, bird, V(y * .18f, .57f, .285f), V(.08f, .1f, .038f), ink);
                Box(Hex.QuackEyePipObject, bird, V(y * .18f - .014f, .59f, .306f), Vector3.one * .025f, ivory);
            }
            Box(Hex.QuackBeakObject, bird, V(0, .43f, .36f), V(.32f, .14f, .26f), orange);
            Box(Hex.QuackBeakPlugObject, bird, V(0, .36f, .34f), V(.23f, .12f, .16f), M(Hex.ChemicalBlue, .25f));
            Box(Hex.QuackBeakLipObject, bird, V(0, .32f, .36f), V(.27f, .07f, .22f), orange);
            // Each curl rises outward at its own angle; its peak height .55 + .32 * sin(i * 4.2)
            // ranges from about .23 to .87, and the spark sits .22 above that.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2 / 12;
                Vector3 out_ = V(Mathf.Cos(a), 0, Mathf.Sin(a));
                // The curl tapers from .13 to .012; sway and float take phase i, so neighbours
                // move out of step.
                float top = .55f + .32f * Mathf.Sin(i * 4.2f);
                Transform curl = Tube(Hex.QuackCurlObject, piece, new[] {
                    out_ * .45f + Vector3.up * .18f, out_ * .64f + Vector3.up * .37f,
                    out_ * .78f + Vector3.up * top, out_ * .87f + Vector3.up * (top + .03f)
                }, new[] { .13f, .09f, .042f, .012f }, shell, 12);
                Mark(curl, ArtStudyMotion.Movement.Sway, i);
                Transform spark = Box(Hex.QuackSparkObject, piece, out_ * .86f + Vector3.up * (top + .22f),
                    V(.07f, .13f, .07f), cold);
                Mark(spark, ArtStudyMotion.Movement.Float, i);
            }
            // Stars climb .075 per index from .48 on a golden-angle spiral; x radius varies with i
            // % 3 while z stays at .65, so the spiral is slightly oval.
            for (int i = 0; i < 20; i++)
            {
                float angle = i * 2.39996f;
                Transform star = RoundedBox(Hex.QuackStarObject, piece, V(Mathf.Cos(angle) * (.65f
                    + (i % 3) * .1f), .48f + i * .075f, Mathf.Sin(angle) * .65f),
                    V(.05f, .09f, .014f), .004f, i % 2 == 0 ? gold : ivory);
                star.localRotation = Quaternion.Euler(i * 23, i * 31, i * 41);
                Mark(star, ArtStudyMotion.Movement.Float, i * .7f);
            }
        }

        /// <summary>
        /// Evaluates the draft path as a Catmull-Rom spline at u, measured in segments; the path
        /// needs at least two points.
        /// </summary>
        private static Vector3 CapePoint(float u, ref CapeDraft draft)
        {
            // Clamping s to the last segment lets u = n - 1 give f = 1, which returns the last
            // point exactly.
            int s = Mathf.Min(draft.path.Length - 2, Mathf.FloorToInt(u));
            float f = u - s;
            Vector3 a = draft.path[Mathf.Max(0, s - 1)], b = draft.path[s],
                c = draft.path[s + 1], d = draft.path[Mathf.Min(draft.path.Length - 1, s + 2)];
            return .5f * (2 * b + (-a + c) * f + (2 * a - 5 * b + 4 * c - d) * f * f
                + (-a + 3 * b - 3 * c + d) * f * f * f);
        }

        /// Highest point of the sampled mesh above (x, y), lifted along z.
        private static Vector3 Skull(float x, float y, float lift, ref Header header)
        {
            // Finds the front-most surface of the sampled mesh at (x, y): each triangle is tested
            // in the XY plane and the largest interpolated z among those containing the point
            // wins.
            float best = float.NegativeInfinity;
            for (int i = 0; i < header.rt.Length; i += 3)
            {
                Vector3 a = header.rv[header.rt[i]], b = header.rv[header.rt[i + 1]],
                    c = header.rv[header.rt[i + 2]];
                // d is the triangle's doubled signed area in the XY plane; triangles seen edge-on
                // have d near 0 and are skipped.
                float d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                if (Mathf.Abs(d) < .0000001f) continue;
                float l = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / d;
                float r = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / d;
                // l and r are barycentric weights of a and b; the point is inside when both are
                // non-negative and their sum is at most 1.
                if (l >= 0 && r >= 0 && l + r <= 1) best = Mathf.Max(best, l * a.z + r * b.z + (1 - l - r) * c.z);
            }
            // A point outside every triangle throws instead of returning a position.
            if (float.IsNegativeInfinity(best))
                throw new System.InvalidOperationException(Hex.FaceContactMissed);
            return V(x, y, best + lift);
        }

        /// <summary>
        /// x is fixed at .19 and z lies on a circle of radius √1.07 times the given radius, at that
        /// x (.0361 is .19²), pushed forward .045. For radius .35, z is about .353; radii below
        /// about .184 make the square root NaN.
        /// </summary>
        internal static Vector3 CollarPoint(float y, float radius)
        {
            return V(.19f, y, Mathf.Sqrt(radius * radius * 1.07f - .0361f) + .045f);
        }

        /// <summary>
        /// Holds the path evaluated by CapePoint.
        /// </summary>
        private struct CapeDraft
        {
            public Vector3[] path;
        }

        /// <summary>
        /// Copied vertex and triangle arrays of the robe mesh that Skull samples.
        /// </summary>
        private struct Header
        {
            public Vector3[] rv;
            public int[] rt;
        }
    }
}
