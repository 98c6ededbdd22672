/*
 * Builds procedural foliage meshes in code. Face, Clump, Leaf and Spray add triangles to
 * per-material vertex and index lists, and Build turns each material's lists into a Mesh on its
 * own child GameObject, then empties the groups so the builder can be filled again. No vertex is
 * ever shared between triangles, so RecalculateNormals gives each face one normal and the result
 * looks faceted. When wind is on, every vertex also stores the current pivot, which Clump and
 * Spray set before adding faces; Face and Leaf called alone reuse whatever pivot was last set.
 * With the same seed and call order, the seeded Random makes the output repeat exactly.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Torrinex
{
    /// <summary>Triangle mesh builder that groups faces by material. Output is flat-shaded.</summary>
    public sealed class FacetBatch
    {
        /// <param name="closed">false for open shapes (single leaves, cards): their shadows are cast from both sides.</param>
        public FacetBatch(int seed, bool wind = false, bool closed = true) { random = new System.Random(seed); this.wind = wind; this.closed = closed; }
        /// <summary>
        /// Uniform float from a up to b; for example, Range(0.85f, 1.15f) is a scale jitter of up
        /// to 15% either way.
        /// </summary>
        public float Range(float a, float b) { return a + (float)random.NextDouble() * (b - a); }
        public int Next(int n) { return random.Next(n); }

        public void Face(Material m, Vector3 a, Vector3 b, Vector3 c)
        {
            if (!groups.TryGetValue(m, out var g)) groups.Add(m, g = (new List<Vector3>(), new List<int>(), new List<Vector4>()));
            // i is the index of this triangle's first vertex, so the three indices always point at
            // the vertices just appended.
            int i = g.v.Count;
            g.v.Add(a); g.v.Add(b); g.v.Add(c);
            g.t.Add(i); g.t.Add(i + 1); g.t.Add(i + 2);
            // The uv list grows only here, so with wind it stays the same length as v, and without
            // wind it stays empty.
            if (wind) { g.uv.Add(pivot); g.uv.Add(pivot); g.uv.Add(pivot); }
        }

        public void Clump(Vector3 centre, float size, Material crown, Material flank, Material belly)
        {
            EnsureIcosphere();
            // The pivot sits 15% of size below the centre, and w is a phase in [0.1, 6.1) taken
            // from position. For centre (1,0,2): 1.7 + 4.6 = 6.3, which repeats to 0.3, so w =
            // 0.4.
            pivot = new Vector4(centre.x, centre.y - size * 0.15f, centre.z,
                0.1f + Mathf.Repeat(centre.x * 1.7f + centre.z * 2.3f, 6f));
            var rot = Quaternion.Euler(Range(-8f, 8f), Range(0f, 360f), Range(-8f, 8f));
            var scale = new Vector3(size * Range(0.85f, 1.15f), size * Range(0.50f, 0.66f), size * Range(0.80f, 1.05f));
            var v = new Vector3[ico.Count];
            for (int i = 0; i < v.Length; i++)
            {
                // Each sphere vertex is jittered once into v. Faces index into v, so neighbouring
                // faces still meet along their edges.
                var p = ico[i] * Range(0.8f, 1.2f);
                // The lower half is squashed to 45% height, giving the clump a flatter underside.
                if (p.y < 0f) p.y *= 0.45f;
                v[i] = centre + rot * Vector3.Scale(p, scale);
            }
            for (int t = 0; t < icoFaces.Count; t += 3)
            {
                var a = v[icoFaces[t]]; var b = v[icoFaces[t + 1]]; var c = v[icoFaces[t + 2]];
                // The y of the unit face normal picks the material: below -0.25 gives belly, above
                // 0.5 gives crown, and anything in between gives flank.
                float up = Vector3.Cross(b - a, c - a).normalized.y;
                Face(up < -0.25f ? belly : up > 0.5f ? crown : flank, a, b, c);
            }
        }

        public void Leaf(Material m, Vector3 at, Quaternion turn, float size, float near, float far)
        {
            // Points are clamped on world-space z into [near, far] after rotation, so a leaf can
            // be flattened against those planes.
            Vector3 P(Vector2 q)
            {
                var u = at + turn * new Vector3(q.x * size, q.y * size, 0f);
                u.z = Mathf.Clamp(u.z, near, far);
                return u;
            }
            // Fan from leaf[0] over six outline points gives four triangles. Each is emitted in
            // both windings so it shows from either side.
            for (int i = 1; i < leaf.Length - 1; i++) { Face(m, P(leaf[0]), P(leaf[i]), P(leaf[i + 1])); Face(m, P(leaf[0]), P(leaf[i + 1]), P(leaf[i])); }
        }

        public void Spray(Vector3 centre, float radius, Material light, Material dark, Material gold, int count, float leafScale = 1f)
        {
            pivot = new Vector4(centre.x, centre.y - radius * 0.4f, centre.z,
                0.1f + Mathf.Repeat(centre.x * 1.7f + centre.z * 2.3f, 6f));
            for (int i = 0; i < count; i++)
            {
                var angle = Range(0f, Mathf.PI * 2f);
                var height = Range(-1f, 1f);
                // A cube root of a uniform value spreads leaves evenly through the volume instead
                // of crowding the centre. Height with ring = sqrt(1-h²) gives an even direction,
                // and the 0.5 halves the vertical spread.
                var reach = radius * Mathf.Pow(Range(0f, 1f), 0.3333f);
                var ring = Mathf.Sqrt(1f - height * height);
                var p = centre + new Vector3(Mathf.Cos(angle) * ring * reach, height * reach * 0.5f, Mathf.Sin(angle) * ring * reach);
                var turn = Quaternion.Euler(Range(30f, 150f), Range(0f, 360f), Range(-45f, 45f));
                var size = Range(0.7f, 1.4f) * leafScale;
                // Gold has a 1/9 chance. Otherwise dark has 1/4, so 2/9 overall, and light has
                // 6/9. The second Next runs only when the first misses.
                var m = Next(9) == 0 ? gold : Next(4) == 0 ? dark : light;
                Vector3 A(float x, float z, float fold = 0f) { return p + turn * new Vector3(x * size, z * size, fold * size); }
                // bt is lifted off the leaf plane by 0.12·size, so the four triangles around it
                // form a shallow ridge between base t and tip at.
                var t = A(0f, 0f); var l = A(-0.30f, 0.4f); var at = A(0f, 1f); var rt = A(0.30f, 0.4f); var bt = A(0f, 0.45f, 0.12f);
                void F(Vector3 a, Vector3 b, Vector3 c) { Face(m, a, b, c); Face(m, a, c, b); }
                F(t, l, bt); F(l, at, bt); F(at, rt, bt); F(rt, t, bt);
            }
        }

        /// <param name="recenter">each piece is placed at the centre of its own bounds, its vertices made relative to it.</param>
        public void Build(string name, Transform parent, bool shadows = true, bool recenter = false)
        {
            foreach (var pair in groups)
            {
                Vector3 centre = Vector3.zero;
                if (recenter && pair.Value.v.Count > 0)
                {
                    // Bounds start at the first vertex rather than at zero, so the origin does not
                    // pull the centre.
                    var bounds = new Bounds(pair.Value.v[0], Vector3.zero);
                    foreach (var p in pair.Value.v) bounds.Encapsulate(p);
                    centre = bounds.center;
                    for (int i = 0; i < pair.Value.v.Count; i++) pair.Value.v[i] -= centre;
                    // Wind pivots are shifted by the same centre so they stay matched to the
                    // now-local vertices; the phase in w is kept.
                    for (int i = 0; i < pair.Value.uv.Count; i++) { var u = pair.Value.uv[i]; pair.Value.uv[i] = new Vector4(u.x - centre.x, u.y - centre.y, u.z - centre.z, u.w); }
                }
                var mesh = new Mesh
                {
                    name = name + caa.eei.Bq() + pair.Key.name,
                    indexFormat = pair.Value.v.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
                };
                mesh.SetVertices(pair.Value.v);
                mesh.SetTriangles(pair.Value.t, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                if (wind)
                {
                    mesh.SetUVs(1, pair.Value.uv);
                    // Bounds get a 0.5 margin around the static vertices.
                    var b = mesh.bounds; b.Expand(0.5f); mesh.bounds = b;
                }
                var go = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);
                // localPosition puts back the offset removed from the vertices, so the world
                // placement is unchanged.
                go.transform.localPosition = centre;
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
                var rend = go.GetComponent<MeshRenderer>();
                rend.sharedMaterial = pair.Key;
                // Open shapes cast two-sided shadows, so single-layer geometry still shadows from
                // behind.
                rend.shadowCastingMode = !shadows ? UnityEngine.Rendering.ShadowCastingMode.Off
                    : closed ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.TwoSided;
            }
            // Only the dictionary is cleared; the mesh data was already handed over through
            // SetVertices and SetTriangles.
            groups.Clear();
        }

        private readonly System.Random random;
        private readonly bool wind;
        private readonly bool closed;
        private Vector4 pivot;
        private readonly Dictionary<Material, (List<Vector3> v, List<int> t, List<Vector4> uv)> groups =
            new Dictionary<Material, (List<Vector3>, List<int>, List<Vector4>)>();

        /// <summary>
        /// The unit-sphere cache is static, built once and shared by every instance.
        /// </summary>
        private static List<Vector3> ico;
        private static List<int> icoFaces;

        /// <summary>
        /// Leaf outline in unit size, with its base at the origin and its tip at (0,-1).
        /// </summary>
        private static readonly Vector2[] leaf =
        {
            new Vector2(0f, 0f), new Vector2(-0.42f, -0.28f), new Vector2(-0.30f, -0.70f),
            new Vector2(0f, -1.00f), new Vector2(0.30f, -0.70f), new Vector2(0.42f, -0.28f)
        };

        private static void EnsureIcosphere()
        {
            if (ico != null) return;
            // g is the golden ratio. The twelve points below are the corners of an icosahedron,
            // normalized onto the unit sphere.
            float g = (1f + Mathf.Sqrt(5f)) / 2f;
            var v = new List<Vector3> {
                new Vector3(-1,g,0), new Vector3(1,g,0), new Vector3(-1,-g,0), new Vector3(1,-g,0),
                new Vector3(0,-1,g), new Vector3(0,1,g), new Vector3(0,-1,-g), new Vector3(0,1,-g),
                new Vector3(g,0,-1), new Vector3(g,0,1), new Vector3(-g,0,-1), new Vector3(-g,0,1) };
            for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
            int[] start = { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            var mid = new Dictionary<long, int>();
            var tris = new List<int>();
            for (int t = 0; t < start.Length; t += 3)
            {
                int a = start[t], b = start[t + 1], c = start[t + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Each of the 20 faces splits into three corner triangles and a middle one. That
                // makes 80 triangles on 12 + 30 = 42 vertices.
                tris.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            int Mid(int i, int j)
            {
                // The key packs the smaller index high and the larger low, so edge (a,b) and edge
                // (b,a) share one midpoint and adjacent faces reuse it.
                long k = i < j ? ((long)i << 32) | (uint)j : ((long)j << 32) | (uint)i;
                if (mid.TryGetValue(k, out var m)) return m;
                m = v.Count; v.Add(((v[i] + v[j]) * 0.5f).normalized); mid.Add(k, m);
                return m;
            }
            ico = v; icoFaces = tris;
        }
    }
}
