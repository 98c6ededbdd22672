/*
 * Builds scene geometry in code from generated shapes: bunting strung in a sagging curve with
 * swaying flags, takeoff rings flanked by narrowed pennants, floor marks, and large landmark
 * structures placed at gates of the sky ring course. BuildSkyCourseLandmarks creates two sibling
 * sockets, one for visuals and one for collisions, and its local builders route every piece
 * through Beam or MeshContact, which put colliders under the collision socket with the visual's
 * world pose. The visuals socket is then passed whole to Combine, after all builders have run.
 * Tubes gathers vertex and index lists for tapered tube meshes, and CourtEvent is an immutable
 * record whose strength is clamped to 0..1.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    /// <summary>
    /// Builds the world in code from generated meshes: hall anchor points, bunting, takeoff rings,
    /// court marks and the sky-course landmarks with their collision volumes.
    /// </summary>
    public sealed partial class CourtCraft : MonoBehaviour
    {
        readonly List<Material> owned = new();
        readonly List<Material> hallStoneMaterials = new();
        float hallHeat = -1f;

        public static readonly VineStyle ForestVineStyle = new VineStyle { density = .06f, droop = .8f, seed = 7 };
        public static readonly Vector3 HallDais = new Vector3(0f, 0f, 21f);
        public static readonly Vector3 HallCauldron = new Vector3(-4.6f, 0f, 16.5f);
        public static readonly Vector3 HallEmber = new Vector3(-4.6f, 2.12f, 16.5f);
        public static readonly Vector3 HallSeed = new Vector3(0f, 4.6f, 21f);
        public static readonly Vector3 HallEntry = new Vector3(0f, 0f, -12f);
        public static readonly Vector3 HallBook = new Vector3(-3.2f, 0f, 13.1f);
        public static readonly Vector3 HallReader = new Vector3(-3.2f, 0f, 12f);
        public static readonly Vector3 HallStand = new Vector3(-3.49f, .22f, 14.54f);
        /// <summary>
        /// Only the XZ direction is used, so this is a pure yaw of about -29.5 degrees, turning
        /// from +Z toward -X.
        /// </summary>
        public static readonly Quaternion HallOfferingFacing = Quaternion.LookRotation(new Vector3(-.82f, 0f, 1.45f));
        public static readonly Vector3 HomeLens = new Vector3(0f, 1.3f, 0f);
        /// <summary>
        /// Evaluates once to (1.02, .235, 7.75).
        /// </summary>
        public static readonly Vector3 HomeDaisTop = new Vector3(2.04f, .47f, 15.5f) * .5f;

        void TakeoffRing(Transform parent, Vector3 at, string name)
        {
            ShapeKit.Torus(name, parent, at, 2.5f, .09f, Inlay, 48, 6).transform.localRotation =
                Quaternion.Euler(90f, 0f, 0f);
            // The posts sit at x = -2.5 and 2.5, the same value as the ring's first size argument,
            // so they line up with the ring's two sides.
            foreach (float side in new[] { -2.5f, 2.5f })
            {
                var post = ShapeKit.Socket(name + " Pennant", parent, at + new Vector3(side, -.1f, 0f));
                HangClear(Banner(post, Vector3.zero, Pennant, 1.1f, null));
                // Set after Banner has been built under the post, so the banner inherits a
                // quarter-width X scale through the parent transform.
                post.localScale = new Vector3(.25f, 1f, 1f);
            }
        }

        void Bunting(Transform root, float z, float halfWidth, float height)
        {
            var line = ShapeKit.Socket("Bunting", root, new Vector3(0f, height, z));
            // Ten straight rope boxes approximate the curve returned by At, from t = 0 to t = 1.
            for (int i = 0; i < 10; i++)
            {
                var from = At(i / 10f);
                var to = At((i + 1) / 10f);
                var rope = ShapeKit.Box("Bunting Rope", line, (from + to) / 2f,
                    new Vector3(.07f, .07f, Vector3.Distance(from, to) + .02f), timber, false);
                // Turns the box's local Z, its long side, along the chord from one curve point to
                // the next.
                rope.transform.localRotation = Quaternion.LookRotation(to - from);
                rope.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
            // Each pole's bottom lands at root-local y 7.2 and its top .3 above the rope ends. For
            // height 12, poleHeight is 5.1, spanning 7.2 to 12.3. At height 6.9 or less,
            // poleHeight is zero or negative.
            float poleHeight = height - 7.2f + .3f;
            foreach (float side in new[] { -1f, 1f })
                Block(line, "Bunting Pole", new Vector3(side * halfWidth, .3f - poleHeight / 2f, 0f),
                    new Vector3(.18f, poleHeight, .18f), timber, false);
            // Roughly one flag per 1.6 units of span. halfWidth 8 gives 10 flags at t = .05, .15 …
            // .95. halfWidth below .8 gives none.
            int flags = Mathf.FloorToInt(halfWidth * 2f / 1.6f);
            for (int k = 0; k < flags; k++)
            {
                var point = At((k + .5f) / flags);
                var flag = ShapeKit.Socket("Bunting Flag", line, point);
                // The six vertices repeat one triangle. Indices 0,2,1 and 4,5,3 wind the two
                // copies in opposite directions, so the pennant shows from both sides.
                ShapeKit.MeshObject("Bunting Pennant", flag, Vector3.zero, new List<Vector3>
                    { new(-.32f, -.04f, 0f), new(.32f, -.04f, 0f), new(0f, -.85f, .04f),
                        new(-.32f, -.04f, 0f), new(.32f, -.04f, 0f), new(0f, -.85f, .04f) },
                    new List<int> { 0, 2, 1, 4, 5, 3 },
                    k % 3 == 0 ? Inlay : k % 3 == 1 ? CutStone : Pennant)
                    .GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                var sway = flag.gameObject.AddComponent<PennantSway>();
                // The phase comes from the flag's x on the line and from the line's z, so
                // neighbouring flags and separate bunting lines swing out of step.
                sway.phase = point.x * .9f + z;
                sway.length = .85f;
                sway.lean = 0f;
            }

            Vector3 At(float t)
            {
                float x = Mathf.Lerp(-halfWidth, halfWidth, t);
                float u = t * 2f - 1f;
                // A parabola that is 0 at both ends and -1.1 at the middle. For t = .25, u = -.5
                // and y = -1.1 × .75 = -.825.
                return new Vector3(x, -1.1f * (1f - u * u), 0f);
            }
        }

        static void Solid(Transform parent, string name, Vector3 at, Vector3 size)
        {
            // Box is asked for its collider variant, then its MeshRenderer and MeshFilter are
            // destroyed, so only the remaining components stay. Unity carries out Destroy at the
            // end of the frame.
            var go = ShapeKit.Box(name + " Collider", parent, at, size, null, true);
            Destroy(go.GetComponent<MeshRenderer>());
            Destroy(go.GetComponent<MeshFilter>());
        }

        GameObject Mark(Transform root, string name, Vector3 at, float radius)
        {
            // Lifted .02 above the given point. The inlay below is lowered by the same .02, so it
            // sits back at the point's own height.
            var go = ShapeKit.Socket(name, root, at + Vector3.up * .02f).gameObject;
            var ring = ShapeKit.RingMesh("Mark Ring", go.transform, Vector3.zero, radius, .14f, CourtLine, 48);
            ring.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // The inlay radius is .25 smaller than the ring radius, so radius must exceed .25 for
            // a positive size.
            ShapeKit.Frustum("Mark Inlay", go.transform, Vector3.down * .02f, radius - .25f, radius - .25f, .02f,
                Inlay, 32).GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            ring.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        /// <summary>Builds the landmark volumes that stand beside the sky-course gates.</summary>
        public void BuildSkyCourseLandmarks(Transform parent)
        {
            // Runs before monolithStone and monolithMass are read into stone and trim.
            MonolithMaterials();
            // The roof and banner materials are made once and reused on later calls. `is null`
            // skips UnityEngine.Object's overloaded equality, so a destroyed material still counts
            // as present here.
            if (skyRoof is null) skyRoof = Copy(monolithDark, "Cream Roof.mat", new Color(0.17f, 0.22f, 0.27f),
                0);
            if (skyBanner is null) skyBanner = Copy(Pennant, "Origin Banner.mat", new Color(0.16f, 0.14f, 0.29f),
                0);
            // Visuals and collisions get separate sockets, so the visuals can be handed to Combine
            // while collisions stay as individual objects.
            var visuals = ShapeKit.Socket("Ascent 1 Monument Visuals", parent, Vector3.zero);
            var contacts = ShapeKit.Socket("Ascent 1 Monument Collisions", parent, Vector3.zero);
            var stone = monolithStone;
            var trim = monolithMass;

            // The first argument is a gate index, passed to SkyRingCourse.Centre and Forward to
            // position each landmark.
            Castle(19, "Opening Spire", 1, false);
            Castle(43, "Gate Two Castle", 3, false);
            Monument(68, "Rising Archive", 1f, false);
            Castle(94, "Gate Three Castle", 3, true);
            Shard(124, "Scattered Archive", -1f);
            Castle(149, "Gate Four Castle", 3, false);
            Monument(174, "Suspended Archive", -1f, true);
            Shard(199, "Torn Archive", 1f);
            Castle(222, "Qualification Wells", 1, false);
            Castle(232, "Collected Courses", 3, true);
            // Runs after every builder above has finished adding children to visuals.
            Combine(visuals);

            GameObject Beam(Transform root, string name, Vector3 at, Vector3 size, Material material,
                bool solid = true, float roll = 0f)
            {
                // The visual box is always made without its own collider. Collision, when wanted,
                // is a separate object.
                var go = ShapeKit.Box(name, root, at, size, material, false);
                go.transform.localRotation = Quaternion.Euler(0, 0, roll);
                if (solid)
                {
                    var collider = new GameObject(name + " Collision").AddComponent<BoxCollider>();
                    // Parented with worldPositionStays false, then given the visual's world
                    // position and rotation, so the collider matches the visual whatever the
                    // contacts socket's transform is. Only position and rotation are copied, not
                    // scale.
                    collider.transform.SetParent(contacts, false);
                    collider.transform.position = go.transform.position;
                    collider.transform.rotation = go.transform.rotation;
                    collider.size = size;
                }
                return go;
            }

            void MeshContact(GameObject go)
            {
                var collider = new GameObject(go.name + " Collision", typeof(MeshCollider), typeof(GeneratedMeshCleanup))
                    .GetComponent<MeshCollider>();
                collider.transform.SetParent(contacts, false);
                collider.transform.position = go.transform.position;
                collider.transform.rotation = go.transform.rotation;
                // The collider gets its own copy of the mesh, which is also stored on
                // GeneratedMeshCleanup through its mesh field.
                var mesh = Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
                collider.sharedMesh = mesh;
                collider.GetComponent<GeneratedMeshCleanup>().mesh = mesh;
            }

            Transform Station(int gate, string name)
            {
                var c = SkyRingCourse.Centre(gate);
                var go = ShapeKit.Socket(name, visuals, new Vector3(c.x, 0f, c.z));
                // The gate's forward direction is flattened onto the ground plane, so stations
                // only yaw toward the course and never tilt.
                go.localRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(
                    SkyRingCourse.Forward(gate), Vector3.up));
                return go;
            }

            void Ellipse(Transform root, Vector3 at, float half, float rise, float depth)
            {
                const int sides = 24;
                for (int i = 0; i < sides; i++)
                {
                    // Angles run from π/48 to 47π/48 in 24 steps, tracing an upper half-ellipse
                    // with its ends at ±half.
                    float a = (i + .5f) * Mathf.PI / sides;
                    Beam(root, "Trim Module", at + new Vector3(Mathf.Cos(a) * half, Mathf.Sin(a) * rise, 0),
                        new Vector3(half * Mathf.PI / sides * 1.06f, 3f, depth), trim, true, a * Mathf.Rad2Deg - 90f);
                }
            }

            void RoofCard(Transform root, Vector3 at, float length)
            {
                // The banner has no collider. The bronze card rolled 45 degrees sits 1 above it
                // and .15 toward -Z.
                Beam(root, "Origin Banner", at, new Vector3(5f, length, .22f), skyBanner, false);
                Beam(root, "Trim Module", at + new Vector3(0f, 1f, -.15f), new Vector3(1.3f, 2f, .13f), Bronze,
                    false, 45f);
            }

            void Castle(int gate, string name, int bays, bool flyOver)
            {
                var go = Station(gate, name);
                var launcher = SkyRingCourse.Centre(gate).y;
                // Fly-over castles put their top 26 below the launcher height, so flights pass
                // above them. The others rise 27 above it.
                float top = flyOver ? launcher - 26f : launcher + 27f;
                float gap = top - 20f;
                for (int bay = 0; bay <= bays; bay++)
                {
                    // The piers (bays + 1 of them) are spaced 40 apart around x = 0. bays = 3
                    // gives x = -60, -20, 20, 60, and bays = 1 gives -20 and 20.
                    float x = (bay - bays / 2f) * 40f;
                    Beam(go, "Monument Mass", new Vector3(x, 2, 0), new Vector3(22, 4, 26), stone);
                    Beam(go, "Monument Mass", new Vector3(x, gap / 2, 0), new Vector3(10, gap, 14), stone);
                    foreach (float side in new[] { -1f, 1f })
                        Beam(go, "Trim Module", new Vector3(x, Mathf.Min(40f, gap) * .5f, side * 9f),
                            new Vector3(13, Mathf.Min(40f, gap), 5), trim);
                    // Bands start at 22 and repeat every 32 below the gap. With launcher 60 and
                    // flyOver, top = 34 and gap = 14, so no band is added.
                    for (float y = 22f; y < gap; y += 32f)
                        Beam(go, "Trim Module", new Vector3(x, y, 0), new Vector3(11.5f, 1.1f, 16), trim);
                    Beam(go, "Trim Module", new Vector3(x, gap, 0), new Vector3(12, 2, 17), trim);
                    if (bay < bays)
                        Ellipse(go, new Vector3(x + 20, gap, 0), 20f, 18f, 14f);
                }
                // The deck spans bays × 40 + 12, covering the outer piers plus 6 on each side: 132
                // for three bays.
                Beam(go, "Monument Mass", new Vector3(0, top, 0), new Vector3(bays * 40 + 12, 4, 17), stone);
                Beam(go, "Trim Module", new Vector3(0, top + 2f, 0), new Vector3(bays * 40 + 14, .5f, 18), Bronze);
                foreach (float side in new[] { -1f, 1f })
                {
                    Beam(go, "Trim Module", new Vector3(0, top + 3.4f, side * 7.5f),
                        new Vector3(bays * 40 + 12, 2.2f, 1.2f), trim);
                    // Crenel blocks run every 10 across the deck: 13 per side for three bays.
                    for (float x = -bays * 20; x <= bays * 20; x += 10)
                        Beam(go, "Trim Module", new Vector3(x, top + 5, side * 7.5f), new Vector3(3, 1.4f, 1.7f), trim);
                }
                foreach (float side in new[] { -1f, 1f })
                    RoofCard(go, new Vector3(side * 20f, gap - 8f, -7.2f), 14f);
            }

            void Monument(int gate, string name, float side, bool twin)
            {
                var station = Station(gate, name);
                float launcher = SkyRingCourse.Centre(gate).y;
                // The main tower stands 15 above the launcher on the side given by `side`. The
                // twin, when asked for, is mirrored to -side, lower and narrower.
                Body(new Vector3(side * 40f, 0f, 10f), launcher + 15f, 25f);
                if (twin)
                    Body(new Vector3(-side * 43f, 0f, 28f), launcher - 16f, 19f);
                Beam(station, "Monument Mass", new Vector3(side * 61f, 14f, 23f), new Vector3(48f, 28f, 30f), stone);
                Beam(station, "Cream Roof Mass", new Vector3(side * 61f, 29f, 23f), new Vector3(52f, 3f, 34f), skyRoof);

                void Body(Vector3 at, float height, float width)
                {
                    var body = ShapeKit.Socket("Monument Tower", station, at);
                    // Three stacked stone tiers: a 6-high base, a lower tier from 0 to .48·height
                    // and an upper tier from .4·height to height, overlapping between them.
                    Beam(body, "Monument Mass", new Vector3(0f, 3f, 0f), new Vector3(width + 18f, 6f, width + 18f), stone);
                    Beam(body, "Monument Mass", new Vector3(0f, height * .24f, 0f),
                        new Vector3(width + 8f, height * .48f, width + 8f), stone);
                    Beam(body, "Monument Mass", new Vector3(0f, height * .7f, 0f),
                        new Vector3(width, height * .6f, width), stone);
                    for (float y = 28f; y < height; y += 36f)
                        Beam(body, "Trim Module", new Vector3(0f, y, 0f), new Vector3(width + 2f, 1.4f, width + 2f), trim);
                    foreach (float cornerX in new[] { -1f, 1f })
                    {
                        foreach (float cornerZ in new[] { -1f, 1f })
                        {
                            Beam(body, "Trim Module", new Vector3(cornerX * (width / 2f + 2f), height * .27f,
                                cornerZ * (width / 2f + 2f)), new Vector3(4f, height * .54f, 4f), trim);
                            // The corner spires run from height to height + 24, under the cap
                            // placed at height + 25.
                            Beam(body, "Trim Module", new Vector3(cornerX * (width / 2f - 1.7f), height + 12f,
                                cornerZ * (width / 2f - 1.7f)), new Vector3(3.4f, 24f, 3.4f), trim);
                        }
                    }
                    Beam(body, "Trim Module", new Vector3(0f, height, 0f), new Vector3(width + 4f, 2.4f, width + 4f), trim);
                    Beam(body, "Trim Module", new Vector3(0f, height + 25f, 0f), new Vector3(width + 5f, 3f, width + 5f), trim);
                    var canopy = ShapeKit.Frustum("Origin Canopy", body, new Vector3(0f, height + 26.5f, 0f),
                        width * .82f, 1.4f, 18f, skyRoof, 4);
                    // Turns the canopy 45 degrees about Y.
                    canopy.transform.localRotation = Quaternion.Euler(0, 45, 0);
                    MeshContact(canopy);
                    Beam(body, "Trim Module", new Vector3(0f, height + 21f, 0f), new Vector3(1.1f, 8f, 1.1f), Bronze);
                    MeshContact(ShapeKit.Frustum("Origin Finial", body, new Vector3(0f, height + 5f, 0f),
                        width * .22f, width * .08f, 10f, Bronze, 32));
                    for (float y = 26f; y < height - 15f; y += 32f)
                    {
                        foreach (float x in new[] { -1f, 1f })
                        {
                            // Strips sit just in front of the -Z face. Their loop adds them only
                            // while y stays more than 15 below the tower top.
                            Beam(body, "Cream Roof Mass", new Vector3(x * width * .24f, y, -width / 2f - .025f),
                                new Vector3(2.2f, 9f, .15f), skyRoof, false);
                        }
                    }
                    RoofCard(body, new Vector3(0, height - 17f, -width / 2f - .2f), 20f);
                }
            }

            void Shard(int gate, string name, float side)
            {
                var go = Station(gate, name);
                float y = SkyRingCourse.Centre(gate).y;
                var body = ShapeKit.Socket("Darkwing Shard", go, new Vector3(side * 46f, 0f, 12f));
                // Sets the masonry height for the shard: 8 above the gate centre. The aperture,
                // supports and glow are all stacked from this value.
                float top = y + 8f;
                MeshContact(ShapeKit.Frustum("Darkwing Root", body, Vector3.zero, 34, 30, 9, stone, 24));
                MeshContact(ShapeKit.Frustum("Darkwing Masonry", body, Vector3.up * 9, 27, 23, top - 9, stone, 32));
                for (float h = 30f; h < top; h += 35f)
                    MeshContact(ShapeKit.Frustum("Dark Band", body, Vector3.up * h, 27f - h / top * 4f,
                        27f - h / top * 4f, 1.2f, trim, 32));
                MeshContact(ShapeKit.Frustum("Open Aperture Plinth", body, Vector3.up * top, 27, 27, 3, trim, 32));
                for (int i = 0; i < 12; i++)
                {
                    float a = i * Mathf.PI / 6f;
                    // Twelve supports at 30-degree steps on radius 22. Each is 16 tall and centred
                    // at top + 11, so it spans from the plinth at top + 3 to the cap at top + 19.
                    var support = new Vector3(Mathf.Cos(a) * 22f, top + 11f, Mathf.Sin(a) * 22f);
                    Beam(body, "Trim Module", support, new Vector3(3, 16, 3), trim);
                }
                MeshContact(ShapeKit.Frustum("Open Aperture Cap", body, Vector3.up * (top + 19f), 27, 27, 3, trim, 32));

                var ring = new Vector3[9];
                var width = new float[9];
                for (int i = 0; i < 9; i++)
                {
                    // The angle goes from 0 to π/2 over nine rings. Heights rise from top + 22 to
                    // top + 45 while the width falls from 27 to the .2 floor, giving a dome
                    // profile.
                    float a = i * Mathf.PI / 16f;
                    ring[i] = Vector3.up * (top + 22f + Mathf.Sin(a) * 23f);
                    width[i] = Mathf.Max(.2f, Mathf.Cos(a) * 27f);
                }
                MeshContact(ShapeKit.Loft("Open Darkwing Aperture", body, Vector3.zero, ring, width, skyRoof, 48));
                for (int i = 0; i < 4; i++)
                {
                    // Four pillars at 90-degree steps on radius 28, each 22 tall, standing on the
                    // ground.
                    float a = i * Mathf.PI / 2f;
                    var pillar = new Vector3(Mathf.Cos(a) * 28f, 11f, Mathf.Sin(a) * 28f);
                    Beam(body, "Trim Module", pillar, new Vector3(8, 22, 8), trim);
                }
                // The glow block has no collider and sits just above the dome's peak at top + 45.
                Beam(body, "Trim Module", new Vector3(0, top + 47f, 0), new Vector3(2.5f, 4, 2.5f), WarmGlow, false);
                RoofCard(body, new Vector3(0f, top - 15f, -24.5f), 19f);
            }
        }

        /// <summary>
        /// Collects one shared vertex list and index list for any number of tubes. Each Add appends
        /// rings of vertices and the quads between them, with no end caps.
        /// </summary>
        sealed class Tubes
        {
            public readonly List<Vector3> vertices = new(); public readonly List<int> triangles = new();
            public void Add(IList<Vector3> path, float radius, float tipRadius = -1f, int sides = 6)
            {
                // Paths with fewer than two points add nothing. A negative tipRadius means no
                // taper.
                if (path.Count < 2) return;
                if (tipRadius < 0f) tipRadius = radius;
                // The offset of this tube's first vertex, so indices from earlier tubes stay
                // valid.
                int s = vertices.Count;
                for (int i = 0; i < path.Count; i++)
                {
                    // Uses a central difference inside the path and a one-sided difference at the
                    // two end points.
                    var tangent = (path[Mathf.Min(i + 1, path.Count - 1)] -
                        path[Mathf.Max(i - 1, 0)]).normalized;
                    // Crosses with up unless the tangent is nearly vertical (|y| ≥ .9), where
                    // right is used so the cross product does not collapse.
                    var side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < .9f ? Vector3.up : Vector3.right).normalized;
                    var binormal = Vector3.Cross(side, tangent);
                    // Radius changes linearly from radius at the first point to tipRadius at the
                    // last.
                    float taper = Mathf.Lerp(radius, tipRadius, i / (path.Count - 1f));
                    for (int k = 0; k < sides; k++)
                    {
                        float angle = k * Mathf.PI * 2f / sides;
                        vertices.Add(path[i] + (side * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * taper);
                    }
                }
                for (int i = 0; i < path.Count - 1; i++)
                    for (int k = 0; k < sides; k++)
                    {
                        // Joins vertex k of ring i to the matching vertices of ring i + 1,
                        // wrapping k + 1 back to 0. A path of 3 points with 6 sides gives 18
                        // vertices and 24 triangles.
                        int a = s + i * sides + k, b = s + i * sides + (k + 1) % sides,
                            c = a + sides, d = b + sides;
                        triangles.AddRange(new[] { a, c, b, b, c, d });
                    }
            }
        }
    }
    /// <summary>
    /// An immutable value describing a court moment: its kind, the wizard involved, a point, a
    /// direction, a strength and a team.
    /// </summary>
    public readonly struct CourtEvent
    {
        public readonly CourtMoment kind; public readonly WizardMotor who;
        public readonly Vector3 point, direction; public readonly float strength; public readonly int team;
        public CourtEvent(CourtMoment kind, WizardMotor who, Vector3 point, Vector3 direction, float strength, int team = -1)
        {
            this.kind = kind; this.who = who; this.point = point; this.direction = direction;
            // Strength is clamped into 0..1 whatever the caller passes. team defaults to -1 when
            // omitted.
            this.strength = Mathf.Clamp01(strength); this.team = team;
        }
    }
}
