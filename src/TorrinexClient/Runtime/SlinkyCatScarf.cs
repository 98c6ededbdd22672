/*
 * Builds a scarf wearable in one of two ways. While playing, it uses a curve asset from Resources
 * if one loads; otherwise it builds the scarf procedurally: a ridged tube along a fixed
 * eleven-point shoulder path, a dangling head group at path[0] and a dangling body group at the
 * last point. Build makes the root, its materials and a WearableRecipe (path, radius, shoulder
 * pins), then hangs WearablePart and OddmentMotion components on sockets so motion code can treat
 * each piece as flexible, rigid end or loose detail. AddChainMail turns a control polyline into a
 * tapered tube through Smooth's Catmull-Rom resampling. AddBalloonCatScarfGeometry meshes the body
 * by marching tetrahedra over a signed-distance field.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Cat scarf: a tube along the shoulder path with dark ridge bands. One end holds a
    /// dangling cat head with ears, eyes and crochet legs. The other end holds a dangling
    /// body with loose strands. It follows the wearer through two shoulder pins.
    /// </summary>
    public static class SlinkyCatScarf
    {
        /// <summary>
        /// Ring resolution of every tube AddChainMail builds: each smoothed sample gets 12
        /// vertices, 30 degrees apart.
        /// </summary>
        const int Samples = 12;
        /// <summary>
        /// Path index of the end that carries the head socket; path[0] is (-0.29, 0.83, 0.50).
        /// </summary>
        const int TailEnd = 0;
        // Body-path samples pinned to the wearer's shoulders.
        public const int FrontShoulder = 2;
        /// <summary>
        /// Indices 2 and 8 pick the mirrored points (-0.40, 1.18, 0.28) and (0.40, 1.18, 0.28),
        /// both at the path's top height.
        /// </summary>
        public const int HindShoulder = 8;

        /// <summary>
        /// A new array is made on each call, so a caller may keep or change it. The points run
        /// mirrored in x from a front drop, round the back of the neck at z -0.38, to the other
        /// front drop.
        /// </summary>
        public static Vector3[] CreateBodyPath() => new[]
        {
            new Vector3(-0.29f, 0.83f, 0.50f),
            new Vector3(-0.37f, 1.00f, 0.46f),
            new Vector3(-0.40f, 1.18f, 0.28f),
            new Vector3(-0.45f, 1.18f, 0.04f),
            new Vector3(-0.31f, 1.18f, -0.29f),
            new Vector3(0.00f, 1.17f, -0.38f),
            new Vector3(0.31f, 1.18f, -0.29f),
            new Vector3(0.45f, 1.18f, 0.04f),
            new Vector3(0.40f, 1.18f, 0.28f),
            new Vector3(0.37f, 1.00f, 0.46f),
            new Vector3(0.29f, 0.83f, 0.50f)
        };

        /// <summary>
        /// When the curve asset is used, the returned object comes from WearableCurveItem.Create,
        /// and none of the procedural parts, recipe or materials below are made.
        /// </summary>
        public static GameObject Build(Oddment item, Transform parent)
        {
            // Every sphere in the scarf goes through this wrapper, so they all share the same
            // primitive settings.
            GameObject Ball(string name, Transform socket, Vector3 at, Vector3 scale, Material material)
            {
                return ShapeKit.Primitive(name, PrimitiveType.Sphere, socket, at, scale, material, false);
            }

            // While playing, the hand-curve asset is used when it is present; otherwise
            // the procedural form below is built.
            if (Application.isPlaying)
            {
                WearableCurveAsset curveAsset = Resources.Load<WearableCurveAsset>("WearableVertexScarf");
                if (curveAsset != null)
                {
                    // item.color is expected without a leading '#', which is added here; the parse
                    // result is not checked.
                    ColorUtility.TryParseHtmlString("#" + item.color, out Color curveColor);
                    return WearableCurveItem.Create(
                        curveAsset,
                        parent,
                        curveColor
                    ).gameObject;
                }
            }

            Transform root = ShapeKit.Socket("Scarf", parent, Vector3.zero);
            // Mat adds each material it creates to this component's list, so the component must
            // exist before the first Mat call.
            OddmentMaterials materials = root.gameObject.AddComponent<OddmentMaterials>();
            Material Mat(string name, Color color)
            {
                Material material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
                material.SetColor("_BaseColor", color);
                material.SetFloat("_Smoothness", 0.16f);
                materials.materials.Add(material);
                return material;
            }
            ColorUtility.TryParseHtmlString("#" + item.color, out Color color);
            Material main = Mat("ScarfBody", color);
            // The ridge colour is the item colour moved 38% of the way toward a near-black tone,
            // so the bands stay tinted like the body.
            Material ridge = Mat("ScarfRidge", Color.Lerp(color, new Color(0.18f, 0.15f, 0.17f), 0.38f));
            Material pearl = Mat("ScarfPale", new Color(0.95f, 0.88f, 0.72f));
            Material dark = Mat("ScarfDark", new Color(0.13f, 0.11f, 0.15f));
            Material pink = Mat("ScarfPink", new Color(0.78f, 0.41f, 0.43f));
            Vector3[] path = CreateBodyPath();

            // The recipe radius 0.12 matches the tube radius passed to AddChainMail and the
            // per-section radii below.
            WearableRecipe recipe = root.gameObject.AddComponent<WearableRecipe>();
            recipe.path = path;
            recipe.radius = 0.12f;
            recipe.contactPadding = 0.02f;
            recipe.shoulderDrape = true;
            recipe.supportedTravel = 0.05f;
            // Pins the wearable to path samples 2 and 8, the two top-of-shoulder points.
            recipe.shoulderPins = new[] { FrontShoulder, HindShoulder };

            // The 11 control points smooth to 81 samples. In every run of eight segments the first
            // two use the ridge material, which places a dark band just after each control point.
            GameObject band = AddChainMail("ScarfChain", root, path, 0.12f, main, ridge);
            WearablePart bodyPart = band.AddComponent<WearablePart>();
            bodyPart.motion = WearablePart.Motion.Flexible;
            // Holds one radius per control point (11 entries), not one per smoothed sample.
            bodyPart.sectionRadii = Enumerable.Repeat(0.12f, path.Length).ToArray();

            // The head socket sits just above and in front of path[0], at (-0.29, 0.86, 0.52).
            Transform tassel = ShapeKit.Socket(ShapeKit.NeckTag, root, path[TailEnd] + new Vector3(0, 0.03f, 0.02f));
            WearablePart tasselPart = tassel.gameObject.AddComponent<WearablePart>();
            tasselPart.motion = WearablePart.Motion.RigidEnd;
            // RigidEnd plus endpoint 0 ties the head to the tail end of the path; the body socket
            // below sets no endpoint.
            tasselPart.endpoint = TailEnd;
            OddmentMotion sway = tassel.gameObject.AddComponent<OddmentMotion>();
            sway.kind = OddmentMotion.Kind.Dangle;
            sway.amplitude = 3f;
            sway.speed = 1.2f;
            Ball("TasselBall", tassel, Vector3.zero, new Vector3(0.31f, 0.25f, 0.26f), main);
            // Runs twice, with side = -1 and then +1, mirroring every feature in x.
            for (int side = -1; side <= 1; side += 2)
            {
                // The item colour fills AddStitchedBand's first material slot and pink fills its
                // stitch slot.
                AddStitchedBand(tassel, side, main, pink);
                Ball("Gem", tassel, new Vector3(side * 0.044f, -0.055f, 0.117f), new Vector3(0.105f, 0.073f, 0.054f), pearl);
                // A thin three-point arc (radius 0.007) drawn over the pale oval just placed.
                AddChainMail("ScarfDarkW", tassel, new[]
                {
                    new Vector3(side * 0.085f - 0.037f, 0.008f, 0.121f),
                    new Vector3(side * 0.085f,        -0.006f, 0.139f),
                    new Vector3(side * 0.085f + 0.035f, 0.008f, 0.124f)
                }, 0.007f, dark);
                // Each leg gets its own socket at the head origin, so its detail path stays in
                // head-local space.
                Transform legSocket = ShapeKit.Socket("LegData", tassel, Vector3.zero);
                WearablePart legPart = legSocket.gameObject.AddComponent<WearablePart>();
                legPart.motion = WearablePart.Motion.LooseDetail;
                // Gives the leg its simulated path, which reaches from just under the head down to
                // y -0.29.
                legPart.detailPath = new[]
                {
                    new Vector3(side * 0.085f, -0.080f, -0.025f),
                    new Vector3(side * 0.090f, -0.200f, 0.016f),
                    new Vector3(side * 0.100f, -0.290f, 0.033f)
                };
                legPart.detailRadius = 0.06f;
                legPart.detailBendStiffness = 0.15f;
                // The leg tube is built from the same raw three points that the simulated detail
                // path holds.
                AddChainMail("Leg", legSocket, legPart.detailPath, 0.035f, main);
                // The foot sphere sits on the last leg point and becomes the strand's rigid tip,
                // e.g. (side*0.100, -0.290, 0.033).
                legPart.detailRigidTip = Ball("FootCluster", legSocket,
                    legPart.detailPath[legPart.detailPath.Length - 1], new Vector3(0.09f, 0.070f, 0.105f), pearl).transform;
                // Two short pale strokes per side; the second starts 0.013 and ends 0.040 lower
                // than the first.
                for (int mark = 0; mark < 2; mark++)
                {
                    AddChainMail("FootMark", tassel, new[]
                    {
                        new Vector3(side * 0.072f, -0.044f - mark * 0.013f, 0.142f),
                        new Vector3(side * 0.160f, -0.022f - mark * 0.040f, 0.138f)
                    }, 0.003f, pearl);
                }
            }
            // A small pink sphere centred under the face with a short dark two-point strand
            // hanging below it.
            Ball("BellCord", tassel, new Vector3(0, -0.037f, 0.15f), new Vector3(0.038f, 0.025f, 0.025f), pink);
            AddChainMail("BellChain", tassel, new[]
            {
                new Vector3(0, -0.050f, 0.148f), new Vector3(0, -0.068f, 0.150f)
            }, 0.004f, dark);

            // The body group hangs from the last path point, (0.29, 0.83, 0.50).
            Transform body = ShapeKit.Socket(ShapeKit.NeckTag, root, path[path.Length - 1]);
            body.gameObject.AddComponent<WearablePart>().motion = WearablePart.Motion.RigidEnd;
            OddmentMotion bodyMotion = body.gameObject.AddComponent<OddmentMotion>();
            bodyMotion.kind = OddmentMotion.Kind.Dangle;
            bodyMotion.amplitude = 4f;
            bodyMotion.speed = 1.1f;
            // A phase of 1.5 with slightly different amplitude and speed keeps the body's dangle
            // out of step with the head's.
            bodyMotion.phase = 1.5f;
            Transform uBand = ShapeKit.Socket("UnattachedBand", body, Vector3.zero);
            WearablePart uBandPart = uBand.gameObject.AddComponent<WearablePart>();
            uBandPart.motion = WearablePart.Motion.LooseDetail;
            // Three points reaching down to y -0.24, the same height as the foot ellipsoids in the
            // body mesh.
            uBandPart.detailPath = new[]
            {
                new Vector3(0, 0.04f, -0.02f),
                new Vector3(0, -0.11f, 0.026f),
                new Vector3(0, -0.24f, 0.080f)
            };
            // A thick, stiffer strand: radius 0.14, bend stiffness 0.30.
            uBandPart.detailRadius = 0.14f;
            uBandPart.detailBendStiffness = 0.30f;
            // The field mesh is attached under this socket, so it moves with this detail strand.
            AddBalloonCatScarfGeometry(uBand, main, pearl);
            Transform postBodyBand = ShapeKit.Socket("PostBodyBand", body, Vector3.zero);
            WearablePart postBodyBandPart = postBodyBand.gameObject.AddComponent<WearablePart>();
            postBodyBandPart.motion = WearablePart.Motion.LooseDetail;
            postBodyBandPart.detailPath = new[]
            {
                new Vector3(0.06f, 0.04f, -0.04f), new Vector3(0.14f, -0.07f, 0f),
                new Vector3(0.17f, -0.30f, 0.045f), new Vector3(0.13f, -0.43f, 0.08f),
                new Vector3(0.025f, -0.45f, 0.10f), new Vector3(-0.025f, -0.37f, 0.11f)
            };
            postBodyBandPart.detailRadius = 0.04f;
            postBodyBandPart.detailBendStiffness = 0.20f;
            // The tube is built from the six raw points because AddChainMail smooths them itself.
            // detailPath is replaced only afterwards; doing it first would smooth twice.
            // Afterwards the strand holds 41 points (8 per span × 5 spans + 1).
            AddChainMail("PostBodyBand", postBodyBand, postBodyBandPart.detailPath, 0.035f, main, ridge);
            // The loose strand follows the smoothed curve.
            postBodyBandPart.detailPath = Smooth(postBodyBandPart.detailPath).ToArray();
            // The head's and the body's dangle components, kept on the recipe as its fallback
            // motion.
            recipe.fallbackMotion = new Behaviour[] { tasselPart.gameObject.GetComponent<OddmentMotion>(), bodyMotion };

            ShapeKit.Layer(root.gameObject, 2);
            return root.gameObject;
        }

        // The dangling cat body with two crochet legs, meshed from a signed-distance
        // field sampled over a fixed grid. Triangles low enough for the feet use the
        // second material.
        static void AddBalloonCatScarfGeometry(Transform parent, Material wool, Material dark)
        {
            // Cell sizes are 0.40/28, 0.50/36 and 0.33/26, so the 28×36×26 cells span x
            // -0.20..0.20, y -0.30..0.20 and z -0.16..0.17.
            Vector3 cellSize = new Vector3(0.014285714f, 0.013888889f, 0.012692308f);
            Vector3 minimum = new Vector3(-0.20f, -0.30f, -0.16f);
            float BlendSignedDistance(float a, float b, float k)
            {
                // Polynomial smooth minimum: if the two distances differ by k or more, h clamps
                // and the smaller one wins. At a = b, h = 0.5 and the result dips by k/4, e.g.
                // 0.01125 for k = 0.045, which rounds the joint.
                float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
                return Mathf.Lerp(b, a, h) - k * h * (1f - h);
            }
            float SignedEllipsoid(Vector3 point, Vector3 center, Vector3 radii)
            {
                // Scales the offset to a unit sphere, subtracts 1 and multiplies by the smallest
                // radius. The sign is exact and the surface is where the result is 0; away from it
                // the value only approximates distance.
                return (Vector3.Scale(point - center, new Vector3(1f / radii.x, 1f / radii.y, 1f / radii.z)).magnitude - 1f)
                    * Mathf.Min(radii.x, Mathf.Min(radii.y, radii.z));
            }
            float SignedCapsule(Vector3 point, Vector3 a, Vector3 b, float startRadius, float endRadius)
            {
                // Projects onto segment ab, clamped to its ends, and tapers the radius linearly
                // along it, giving a cone with rounded ends.
                float along = Mathf.Clamp01(Vector3.Dot(point - a, b - a) / (b - a).sqrMagnitude);
                return Vector3.Distance(point, Vector3.Lerp(a, b, along)) - Mathf.Lerp(startRadius, endRadius, along);
            }
            float Signed(Vector3 point)
            {
                // Starts from the belly ellipsoid; the per-side legs are merged into it with blend
                // widths shrinking from 0.045 to 0.024 to 0.018 toward the foot.
                float body = SignedEllipsoid(point, new Vector3(0f, 0.012f, -0.022f), new Vector3(0.117f, 0.145f, 0.105f));
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 p0 = new Vector3(side * 0.054f, -0.047f, 0f);
                    Vector3 p1 = new Vector3(side * 0.078f, -0.125f, 0.026f);
                    Vector3 p2 = new Vector3(side * 0.062f, -0.222f, 0.062f);
                    body = BlendSignedDistance(body, SignedCapsule(point, p0, p1, 0.070f, 0.045f), 0.045f);
                    body = BlendSignedDistance(body, SignedCapsule(point, p1, p2, 0.044f, 0.030f), 0.024f);
                    body = BlendSignedDistance(body, SignedEllipsoid(point, new Vector3(side * 0.062f, -0.240f, 0.080f),
                        new Vector3(0.046f, 0.038f, 0.057f)), 0.018f);
                }
                return body;
            }
            Vector3 Gradient(Vector3 point)
            {
                const float delta = 0.001f;
                // Central differences with step 0.001, normalised. The field grows outward, so
                // this gives outward normals; each call costs six field evaluations.
                return new Vector3(Signed(point + Vector3.right * delta) - Signed(point - Vector3.right * delta),
                    Signed(point + Vector3.up * delta) - Signed(point - Vector3.up * delta),
                    Signed(point + Vector3.forward * delta) - Signed(point - Vector3.forward * delta)).normalized;
            }
            Mesh mesh = new Mesh { name = "BalloonScarfMesh" };
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var body = new List<int>();
            var socks = new List<int>();
            // Maps a sorted pair of grid corners to the vertex already made on that edge.
            // Neighbouring tetrahedra and cells then share vertices and the surface is welded.
            var edgeVertices = new Dictionary<ulong, int>();
            int VertexOnEdge(int firstCorner, int secondCorner, Vector3[] corners, float[] values)
            {
                // Sorting makes (i, j) and (j, i) one key, and it fixes which corner t is measured
                // from.
                if (firstCorner > secondCorner)
                {
                    (firstCorner, secondCorner) = (secondCorner, firstCorner);
                }
                // Grid indices stay below 29·37·27 = 28971, so each fits in its 32-bit half of the
                // key.
                ulong edge = ((ulong)firstCorner << 32) | (uint)secondCorner;
                if (edgeVertices.TryGetValue(edge, out int cached)) { return cached; }
                // Linear root of the field along the edge. Example: values 0.03 and -0.01 give t =
                // 0.03/0.04 = 0.75 from the first corner; the signs differ, so the divisor is
                // never 0.
                float t = values[firstCorner] / (values[firstCorner] - values[secondCorner]);
                Vector3 point = Vector3.Lerp(corners[firstCorner], corners[secondCorner], t);
                int created = vertices.Count;
                vertices.Add(point);
                normals.Add(Gradient(point));
                edgeVertices.Add(edge, created);
                return created;
            }
            void Triangle(int a, int b, int c)
            {
                // Flips winding when the face normal points against the summed vertex normals, so
                // callers may pass corners in any order.
                if (Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), normals[a] + normals[b] + normals[c]) < 0f)
                {
                    (b, c) = (c, b);
                }
                // Triangles whose centroid is below y -0.22 go to the second submesh. The foot
                // ellipsoids span y -0.278..-0.202, so only the lower feet get the second
                // material.
                List<int> target = (vertices[a].y + vertices[b].y + vertices[c].y) / 3f < -0.22f ? socks : body;
                target.Add(a); target.Add(b); target.Add(c);
            }
            // x-major layout over 37 y-samples and 27 z-samples; it must match the 29×37×27 array
            // sizes.
            int index(int x, int y, int z) => (x * 37 + y) * 27 + z;
            Vector3[] points = new Vector3[29 * 37 * 27];
            float[] values = new float[points.Length];
            for (int x = 0; x <= 28; x++)
            {
                for (int y = 0; y <= 36; y++)
                {
                    for (int z = 0; z <= 26; z++)
                    {
                        int i = index(x, y, z);
                        points[i] = minimum + Vector3.Scale(new Vector3(x, y, z), cellSize);
                        // Evaluates the field once per grid point; the triangle pass below reads
                        // these cached values.
                        values[i] = Signed(points[i]);
                    }
                }
            }
            // Splits each cube into six tetrahedra that all share diagonal 0-6, from (x,y,z) to
            // (x+1,y+1,z+1), so neighbouring cubes split their shared faces the same way.
            int[,] tetra = { { 0, 5, 1, 6 }, { 0, 1, 2, 6 }, { 0, 2, 3, 6 }, { 0, 3, 7, 6 }, { 0, 7, 4, 6 }, { 0, 4, 5, 6 } };
            int[] corners = new int[8];
            int[] inside = new int[4];
            int[] outside = new int[4];
            for (int x = 0; x < 28; x++) { for (int y = 0; y < 36; y++) { for (int z = 0; z < 26; z++) {
                corners[0]=index(x,y,z); corners[1]=index(x+1,y,z); corners[2]=index(x+1,y+1,z); corners[3]=index(x,y+1,z);
                corners[4]=index(x,y,z+1); corners[5]=index(x+1,y,z+1); corners[6]=index(x+1,y+1,z+1); corners[7]=index(x,y+1,z+1);
                for (int t = 0; t < 6; t++)
                {
                    int insideCount = 0, outsideCount = 0;
                    for (int v = 0; v < 4; v++)
                    {
                        int corner = corners[tetra[t, v]];
                        // A value of exactly 0 counts as outside, so every corner lands in exactly
                        // one list.
                        if (values[corner] < 0f) { inside[insideCount++] = corner; }
                        else { outside[outsideCount++] = corner; }
                    }
                    // One or three corners inside cut off one corner and give one triangle; two
                    // inside give a quad. Zero or four inside make nothing.
                    if (insideCount == 1)
                    {
                        Triangle(VertexOnEdge(inside[0], outside[0], points, values),
                            VertexOnEdge(inside[0], outside[1], points, values),
                            VertexOnEdge(inside[0], outside[2], points, values));
                    }
                    else if (insideCount == 3)
                    {
                        Triangle(VertexOnEdge(outside[0], inside[0], points, values),
                            VertexOnEdge(outside[0], inside[1], points, values),
                            VertexOnEdge(outside[0], inside[2], points, values));
                    }
                    else if (insideCount == 2)
                    {
                        // The four crossings are taken in the order inside0-outside0,
                        // inside0-outside1, inside1-outside1, inside1-outside0, which walks round
                        // the quad so that a-b-c and a-c-d cover it.
                        int a = VertexOnEdge(inside[0], outside[0], points, values);
                        int b = VertexOnEdge(inside[0], outside[1], points, values);
                        int c = VertexOnEdge(inside[1], outside[1], points, values);
                        int d = VertexOnEdge(inside[1], outside[0], points, values);
                        Triangle(a, b, c); Triangle(a, c, d);
                    }
                }
            }}}
            mesh.SetVertices(vertices); mesh.SetNormals(normals);
            // Submesh 0 is the wool body and submesh 1 the lower feet, matching the two-material
            // array set below.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(body, 0); mesh.SetTriangles(socks, 1);
            mesh.RecalculateBounds();
            var go = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { wool, dark };
            go.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
        }

        /// <summary>
        /// The arguments fill these parameters by position: the second one colours the ear shape
        /// and the third the stitch.
        /// </summary>
        static void AddStitchedBand(Transform parent, int side, Material pink, Material line)
        {
            float x = side * 0.097f;
            // a and b form the base, tip rises to y 0.205 and leans outward by side*0.020, and
            // center sits behind at z -0.045.
            Vector3 a = new Vector3(x - 0.052f, 0.068f, 0.040f), b = new Vector3(x + 0.052f, 0.068f, 0.040f);
            Vector3 tip = new Vector3(x + side * 0.020f, 0.205f, 0.015f), center = new Vector3(x, 0.071f, -0.045f);
            // Four triangles over these four points with no shared vertices, giving a closed
            // pyramid-shaped ear.
            ShapeKit.MeshObject("StitchedLoopBand", parent, Vector3.zero,
                new() { a, b, tip, a, tip, center, b, center, tip, a, center, b },
                new() { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, pink);
            ShapeKit.MeshObject("BandStitch", parent, Vector3.zero,
                new() { Vector3.Lerp(a, tip, 0.25f)+Vector3.forward*0.002f, Vector3.Lerp(b, tip, 0.25f)+Vector3.forward*0.002f, Vector3.Lerp(tip, (a + b) * 0.5f, 0.2f)+Vector3.forward*0.003f },
                new() { 0, 1, 2 }, line);
        }

        /// <summary>
        /// Centripetal-free uniform Catmull-Rom resampling: 8 samples per span plus the final
        /// point, so n control points give 8(n-1)+1 samples. For example, 11 give 81.
        /// </summary>
        static List<Vector3> Smooth(Vector3[] points)
        {
            var path = new List<Vector3>();
            for (int span = 0; span < points.Length - 1; span++)
            {
                for (int i = 0; i < 8; i++)
                {
                    // t runs 0, 0.125, … 0.875; at t = 0 the formula gives exactly p1, so every
                    // control point is kept.
                    float t = i / 8f;
                    // At the ends the missing neighbour is replaced by the end point itself (index
                    // clamped), so the curve still starts and ends on the given points.
                    Vector3 p0 = points[Mathf.Max(0, span - 1)], p1 = points[span], p2 = points[span + 1], p3 = points[Mathf.Min(points.Length - 1, span + 2)];
                    path.Add(0.5f * (2f*p1 + (-p0+p2)*t + (2f*p0 - 5f*p1 + 4f*p2 - p3)*t*t + (-p0 + 3f*p1 - 3f*p2 + p3)*t*t*t));
                }
            }
            // The loop never reaches t = 1, so the last point is added here.
            path.Add(points[points.Length - 1]);
            return path;
        }

        // A tube along the smoothed route that tapers at both ends. With a second
        // material, two of every eight segments are drawn in it.
        static GameObject AddChainMail(string name, Transform parent, Vector3[] points, float baseRadius,
            Material wool, Material dark = null)
        {
            List<Vector3> path = Smooth(points);
            var vertices = new List<Vector3>();
            var faces = new List<int>();
            var darkFaces = new List<int>();
            for (int i = 0; i < path.Count; i++)
            {
                // Central-difference tangent, one-sided at the two ends.
                Vector3 tangent = (path[Mathf.Min(path.Count - 1, i + 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                // Uses forward instead of up as the reference when the tangent is within about 26
                // degrees of vertical, so the cross product never collapses.
                Vector3 side = Vector3.Cross(tangent, Mathf.Abs(Vector3.Dot(tangent, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(side, tangent).normalized;
                float distance = Mathf.Min(i, path.Count - 1 - i);
                // Tapers over the last two samples at each end: sample 0 gets 0.22·base, sample 1
                // gets 0.61·base and the rest full base. With base 0.12 that is 0.0264 and 0.0732.
                float radius = baseRadius * Mathf.Lerp(0.22f, 1f, Mathf.Clamp01(distance / 2f));
                for (int j = 0; j < Samples; j++)
                {
                    float angle = j * Mathf.PI * 2f / Samples;
                    vertices.Add(path[i] + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius);
                }
            }
            for (int i = 0; i < path.Count - 1; i++)
            {
                for (int j = 0; j < Samples; j++)
                {
                    // Each quad between ring i and ring i+1 becomes two triangles. With a second
                    // material, segments with i % 8 < 2 go to that submesh; Smooth's eight samples
                    // per span put those right after each control point.
                    int a = i * Samples + j, b = i * Samples + (j + 1) % Samples, c = a + Samples, d = b + Samples;
                    (dark != null && i % 8 < 2 ? darkFaces : faces).AddRange(new[] { a, c, b, b, c, d });
                }
            }
            // Close the two open ends with triangle fans.
            for (int j = 1; j < Samples - 1; j++)
            {
                faces.AddRange(new[] { 0, j, j + 1 });
                // Start of the last ring; that fan is wound the other way from ring 0's, so both
                // caps face outward from the tube.
                int last = (path.Count - 1) * Samples;
                faces.AddRange(new[] { last, last + j + 1, last + j });
            }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            // The end caps always go into submesh 0, so they take the main material even when a
            // second one is given.
            mesh.subMeshCount = dark == null ? 1 : 2;
            mesh.SetTriangles(faces, 0);
            if (dark != null) { mesh.SetTriangles(darkFaces, 1); }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterials = dark == null ? new[] { wool } : new[] { wool, dark };
            go.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
            return go;
        }
    }
}
