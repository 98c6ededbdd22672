/*
 * Simulates hanging ivy under this object's transform. It uses three strands of 18 angular links
 * driven by springs, a heat signal and a touch impulse, and leaf blades of 24 vertices that ride
 * the strands and flutter. Initialize must run first: it reads every child mesh, cuts the vertices
 * into blades and builds the strands. Brush records a touch and schedules up to three nearby
 * blades to detach. Update throttles Step to about 60 Hz while the ivy is visible or recently
 * touched. Step integrates the strands, then the blades, and writes the result back into each
 * mesh.
 */
namespace Torrinex
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Linked cascade ivy with dynamic leaf patches reserved by touch.</summary>
    public sealed class ForestIvy : MonoBehaviour
    {
        /// <summary>
        /// Segments per strand; each strand has Links + 1 points, and a blade's link index stays
        /// below Links so link + 1 is valid.
        /// </summary>
        private const int Links = 18;

        private readonly List<Patch> patches = new List<Patch>();
        private readonly List<Blade> blades = new List<Blade>();
        /// <summary>
        /// Lanes 0, 1 and 2 rest at x = -0.65, 0 and 0.65.
        /// </summary>
        private readonly Strand[] stems = new Strand[] { new Strand(), new Strand(), new Strand() };
        /// <summary>
        /// contactAt starts at -100 so cooling is near zero and finger is false until the first
        /// Brush; age is the time of the previous Step.
        /// </summary>
        private float length, phase, floor, contactSign, nextTick, contactAt = -100f, age;
        private Vector3 contact;
        /// <summary>
        /// reserved counts blades given a release time over the object's whole life and is never
        /// reset, so at most three blades ever detach.
        /// </summary>
        private int reserved, sourceSeed;
        private int released;
        /// <summary>
        /// firstRelease stays -1 until a blade falls; maximumLinkError and leafAngleSpread only
        /// grow.
        /// </summary>
        private float firstRelease = -1f, lastRelease = -1f, maximumLinkError, leafAngleSpread;
        public ForestWeather weather;

        public int Released { get { return this.released; } private set { this.released = value; } }
        public float FirstRelease { get { return this.firstRelease; } private set { this.firstRelease = value; } }
        public float LastRelease { get { return this.lastRelease; } private set { this.lastRelease = value; } }
        public float MaximumLinkError { get { return this.maximumLinkError; } private set { this.maximumLinkError = value; } }
        public float LeafAngleSpread { get { return this.leafAngleSpread; } private set { this.leafAngleSpread = value; } }
        public int LeafCount { get { return this.blades.Count; } }
        public float Length { get { return this.length; } }
        public float ContactTime { get { return this.contactAt; } }
        public long MotionTicks { get; private set; }
        public double MotionMilliseconds { get; private set; }
        public long AllocatedBytes { get; private set; }

        /// <summary>
        /// Deterministic pseudo-random value in [0,1): equal inputs always give equal outputs.
        /// </summary>
        private static float Variety(float x) { return Mathf.Repeat(Mathf.Sin(x * 12.9898f + 78.233f) * 43758.5453f, 1f); }

        /// <summary>Initializes a full cascade and its leaf blades.</summary>
        public void Initialize(float cascadeLength, int seed, float floorWorld)
        {
            this.sourceSeed = seed;
            this.length = cascadeLength;
            this.phase = seed * 0.731f;
            // Converts the world floor to local height and lifts it by 0.025; floorWorld 0 with
            // the object at y 2 gives -1.975.
            this.floor = floorWorld - this.transform.position.y + 0.025f;
            foreach (MeshFilter filter in this.GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                mesh.MarkDynamic();
                // rest and work are separate arrays because reading mesh.vertices returns a new
                // copy, so work can be overwritten while rest keeps the original shape.
                Patch patch = new Patch { mesh = mesh, renderer = filter.GetComponent<Renderer>(),
                    rest = mesh.vertices, work = mesh.vertices, normals = mesh.normals, workNormals = mesh.normals };
                this.patches.Add(patch);
                // Vertices are assumed to come in runs of 24 per blade, anchored at the first
                // vertex of the run; a count that is not a multiple of 24 overruns the array.
                for (int first = 0; first < patch.rest.Length; first += 24)
                {
                    Vector3 at = patch.rest[first];
                    // Maps depth to a fractional link: with length 3 and at.y -1.25, 1.25 / 3 * 18
                    // = 7.5 gives link 7 and along 0.5.
                    float point = Mathf.Clamp(-at.y / this.length * Links, 0f, Links - 0.001f), textureRandom = Variety(at.x * 9f + at.y * 7f + this.phase);
                    // Lane is chosen from x: x 0.7 rounds to 1 and becomes lane 2, while x -0.65
                    // becomes lane 0.
                    Blade blade = new Blade { patch = patch, start = first, at = at, lane = Mathf.Clamp(Mathf.RoundToInt(at.x / 0.65f) + 1, 0, 2), link = (int)point, along = point - (int)point,
                        phase = textureRandom * 40f, stiffness = 45f + textureRandom * 70f, vertexMap = new int[24], flutterRate = 2.1f + Variety(textureRandom * 40f) };
                    List<Vector3> relative = new List<Vector3>();
                    // Duplicate offsets are merged so shared positions are deformed once, and
                    // vertexMap sends each of the 24 vertices to its unique offset.
                    for (int vertex = 0; vertex < 24; vertex++)
                    {
                        Vector3 offset = patch.rest[first + vertex] - at;
                        int existing = relative.IndexOf(offset);
                        if (existing < 0) { existing = relative.Count; relative.Add(offset); }
                        blade.vertexMap[vertex] = existing;
                    }
                    blade.relative = relative.ToArray();
                    blade.deformed = new Vector3[relative.Count];
                    blade.tip = new float[relative.Count];
                    // The tip weight grows with squared distance from the anchor, so an offset of
                    // length 0.5 gets 0.01 of the gust.
                    for (int vertex = 0; vertex < relative.Count; vertex++) blade.tip[vertex] = relative[vertex].sqrMagnitude * 0.04f;
                    this.blades.Add(blade);
                }
                Bounds bounds = mesh.bounds;
                // Widens the bounds to cover the floor and the fall region, so falling and landed
                // leaves are not culled.
                bounds.Encapsulate(new Vector3(0f, this.floor, 6.5f)); bounds.Expand(new Vector3(3f, 1f, 2f)); mesh.bounds = bounds;
            }
            for (int lane = 0; lane < this.stems.Length; lane++)
                for (int link = 0; link <= Links; link++)
                {
                    float a = link / (float)Links;
                    // Rest shape is a vertical line down from the origin with a slight sine
                    // wiggle; the live points start at rest.
                    this.stems[lane].rest[link] = this.stems[lane].points[link] = new Vector3((lane - 1) * 0.65f + Mathf.Sin(a * 4.2f + this.phase) * 0.16f, -a * this.length, 0.022f);
                }
            foreach (Blade blade in this.blades)
            {
                // The blade's anchor relative to its rest point on the strand; Step rotates it
                // with the link to keep the blade attached.
                Strand stem = this.stems[blade.lane]; blade.stemOffset = blade.at - Vector3.Lerp(stem.rest[blade.link], stem.rest[blade.link + 1], blade.along);
            }
        }

        /// <summary>Creates an isolated playback copy from a pre-contact source ivy.</summary>
        public void InitializeReplayCopy(ForestIvy source)
        {
            // Must be called on a fresh object instead of Initialize, with its own meshes distinct
            // from the source's.
            if (source == null || source == this || this.patches.Count != 0) throw new InvalidOperationException("Replay copy requires an empty destination and sample");

            MeshFilter[] destinations = this.GetComponentsInChildren<MeshFilter>();
            if (destinations.Length != source.patches.Count)
            {
                throw new InvalidOperationException("Replay copy requires matching mesh-filter topology");
            }
            for (int i = 0; i < destinations.Length; i++)
            {
                if (destinations[i].sharedMesh == null || destinations[i].sharedMesh == source.patches[i].mesh)
                {
                    throw new InvalidOperationException("Replay copy requires non-null isolated meshes");
                }
            }

            for (int i = 0; i < destinations.Length; i++)
            {
                // Meshes are paired by child order and receive the source's rest geometry, so
                // Initialize below rebuilds identical blades.
                destinations[i].sharedMesh.vertices = source.patches[i].rest;
                destinations[i].sharedMesh.normals = source.patches[i].normals;
            }
            // Rebuilds the world floor so that Initialize recovers the source's local floor
            // exactly: it subtracts this y and adds 0.025 back.
            this.Initialize(source.length, source.sourceSeed, this.transform.position.y + source.floor - 0.025f);
        }

        /// <summary>Reserves a small local set of blades under a moving hand.</summary>
        public void Brush(Vector3 worldPoint, Vector3 worldVelocity)
        {
            this.contact = this.transform.InverseTransformPoint(worldPoint);
            this.contactAt = Time.time;
            Vector3 localVelocity = this.transform.InverseTransformDirection(worldVelocity);
            // The push direction follows sideways motion faster than 1 unit/s; otherwise a fixed
            // side is chosen from phase.
            this.contactSign = Mathf.Abs(localVelocity.x) > 1f ? Mathf.Sign(localVelocity.x) : (Mathf.Sin(this.phase) >= 0f ? 1f : -1f);
            // After three reservations, later calls only update the contact point and time.
            while (this.reserved < 3)
            {
                Blade best = null;
                float score = float.MaxValue;
                foreach (Blade blade in this.blades)
                {
                    // Only unreserved blades, whose release is still infinite, are candidates.
                    if (!float.IsPositiveInfinity(blade.release)) continue;
                    // Squared distance plus up to 0.25 of per-blade jitter, so near ties vary
                    // between blades.
                    float d = (blade.at - this.contact).sqrMagnitude + Variety(blade.phase) * 0.25f;
                    if (d < score) { score = d; best = blade; }
                }
                if (best == null) break;
                // Staggers releases 0.12 s, 0.51 s and 0.90 s after the call when all three are
                // reserved at once.
                best.release = Time.time + 0.12f + this.reserved * 0.39f;
                this.reserved++;
            }
        }

        private void Update()
        {
            float now = Time.time, recent = now - this.contactAt;
            // Stays active for 15 s after a touch even off-screen; otherwise any visible patch
            // renderer is enough.
            bool visible = recent < 15f;
            for (int i = 0; !visible && i < this.patches.Count; i++) visible |= this.patches[i].renderer.isVisible;
            // Resetting nextTick makes the first frame after becoming visible step at once.
            if (!visible) { this.nextTick = now; return; }
            if (now < this.nextTick) return;
            // dt is clamped to between 1/120 s and 1/25 s, so a long pause yields a 0.04 s step,
            // not a jump.
            float elapsed = Mathf.Min(Mathf.Max(now - this.age, 0.008333334f), 0.04f);
            this.age = now; this.nextTick = now + 0.016666668f;
            this.Step(now, elapsed);
        }

        private void Step(float t, float dt)
        {
            float heat = this.weather != null ? this.weather.At(this.transform.position, 0.12f) : 0.45f + 0.35f * Mathf.Sin(t * 0.61f - this.transform.position.x * 0.04f - this.transform.position.z * 0.027f);
            // cooling decays with time since contact, 0.2 s giving about 0.37; the touch impulse
            // acts only for 1.5 s.
            float cooling = Mathf.Exp(-Mathf.Max(0f, t - this.contactAt) * 5f); bool finger = t - this.contactAt < 1.5f;
            foreach (Strand stem in this.stems)
            {
                // Three substeps of dt/3; velocity updates before angle, so each angle uses the
                // new velocity.
                for (int scheme = 0; scheme < 3; scheme++)
                {
                    float step = dt / 3f;
                    for (int link = 0; link < Links; link++)
                    {
                        float alpha = (link + 0.5f) / Links;
                        // Discrete bend between neighbours: the root treats its missing neighbour
                        // as zero angle, and the free end mirrors itself.
                        float acceleration = (link == 0 ? 0f : stem.angle[link - 1]) + (link == Links - 1 ? stem.angle[link] : stem.angle[link + 1]) - 2f * stem.angle[link];
                        float impulse = finger ? Mathf.Exp(-(stem.rest[link] - this.contact).sqrMagnitude / 1.8f) * cooling : 0f;
                        // Stiffness falls from 68 at the root toward 34 at the tip, and heat and
                        // touch scale with alpha, so lower links swing more.
                        stem.force[link] = -(68f - alpha * 34f) * stem.angle[link] - 6f * stem.velocity[link] + 110f * acceleration + heat * Mathf.Sin(t * 1.3f + this.phase + link * 0.24f) * 6f * alpha + impulse * this.contactSign * 1250f * alpha;
                    }
                    for (int link = 0; link < Links; link++) { stem.velocity[link] += stem.force[link] * step; stem.angle[link] += stem.velocity[link] * step; }
                }
                stem.points[0] = stem.rest[0];
                for (int link = 0; link < Links; link++)
                {
                    stem.rotations[link] = Quaternion.Euler(0f, 0f, stem.angle[link]);
                    // Each link rotates its own rest vector by its own angle about z, not by the
                    // accumulated angle; rotation keeps length, so the error only measures float
                    // drift.
                    Vector3 restVector = stem.rest[link + 1] - stem.rest[link]; stem.points[link + 1] = stem.points[link] + stem.rotations[link] * restVector;
                    this.MaximumLinkError = Mathf.Max(this.MaximumLinkError, Mathf.Abs((stem.points[link + 1] - stem.points[link]).magnitude - restVector.magnitude));
                }
            }

            float minimum = 100f, maximum = -100f;
            foreach (Blade blade in this.blades)
            {
                Patch patch = blade.patch; Strand stem = this.stems[blade.lane];
                // Landed blades are skipped entirely, and their vertices keep the last pose
                // written.
                if (blade.falling)
                {
                    if (!blade.landed)
                    {
                        blade.drift += new Vector3(Mathf.Sin(t * 4f + blade.phase) * 0.9f, -3.2f, 0f) * dt;
                        // Gravity with sideways sway, damped by 0.45 per second.
                        blade.drift *= 1f - 0.45f * dt; blade.position += blade.drift * dt;
                        blade.position.x = Mathf.Clamp(blade.position.x, -3f, 3f);
                        float height = Mathf.Max(0f, blade.position.y - this.floor), radius = 5.5f;
                        // Keeps falling leaves outside a radius 5.5 curve: at floor height z must
                        // be at least 5.65, at height 2.5 about 1.04, and at 5.5 or above 0.15.
                        float surface = height < radius ? radius - Mathf.Sqrt(Mathf.Max(0f, radius * radius - (radius - height) * (radius - height))) : 0f;
                        blade.position.z = Mathf.Clamp(blade.position.z, surface + 0.15f, radius + 0.8f);
                        blade.rotation *= Quaternion.Euler(80f * dt, 31f * dt, (65f + blade.phase) * dt);
                        if (blade.position.y <= this.floor)
                        {
                            // On landing the leaf is laid flat, and this frame's vertices below
                            // still write that final pose.
                            blade.position.y = this.floor; blade.rotation = Quaternion.Euler(90f, blade.phase * 10f, 0f); blade.landed = true;
                        }
                        for (int vertex = 0; vertex < 24; vertex++)
                        {
                            patch.work[blade.start + vertex] = blade.position + blade.rotation * (patch.rest[blade.start + vertex] - blade.at);
                            patch.workNormals[blade.start + vertex] = blade.rotation * patch.normals[blade.start + vertex];
                        }
                    }
                    continue;
                }

                // Two sines weighted 0.7 and 0.3, so flutter stays within ±1.
                float flutter = Mathf.Sin(t * blade.flutterRate + blade.phase) * 0.7f + Mathf.Sin(t * 4.3f + blade.phase * 2f) * 0.3f;
                float impulse = finger ? Mathf.Exp(-(blade.at - this.contact).sqrMagnitude / 1.2f) * cooling : 0f;
                for (int scheme = 0; scheme < 3; scheme++)
                {
                    // A damped spring with stiffness 45 to 115, driven by heat, dragged by its
                    // link's velocity and pushed by touch.
                    float step = dt / 3f; blade.velocity += (-blade.stiffness * blade.angle - 5f * blade.velocity + heat * flutter * 65f - stem.velocity[blade.link] * 5f + impulse * this.contactSign * 700f) * step; blade.angle += blade.velocity * step;
                }
                minimum = Mathf.Min(minimum, blade.angle); maximum = Mathf.Max(maximum, blade.angle);
                // The anchor follows the moving strand, with stemOffset turned by the link's
                // rotation.
                Vector3 contactPoint = Vector3.Lerp(stem.points[blade.link], stem.points[blade.link + 1], blade.along) + stem.rotations[blade.link] * blade.stemOffset;
                float radians = (stem.angle[blade.link] + blade.angle) * Mathf.Deg2Rad, sine = Mathf.Sin(radians), cosine = Mathf.Cos(radians), gust = flutter * heat;
                for (int tetra = 0; tetra < blade.relative.Length; tetra++)
                {
                    // Rotates offsets in the xy plane by strand plus blade angle; z is not rotated
                    // but set by gust times tip, clamped to 0.006 to 0.045.
                    Vector3 move = blade.relative[tetra]; blade.deformed[tetra] = new Vector3(contactPoint.x + cosine * move.x - sine * move.y, contactPoint.y + sine * move.x + cosine * move.y, Mathf.Clamp(blade.at.z + gust * blade.tip[tetra], 0.006f, 0.045f));
                }
                for (int vertex = 0; vertex < 24; vertex++) patch.work[blade.start + vertex] = blade.deformed[blade.vertexMap[vertex]];
                // Release is checked after the attached pose is written, so the fall starts from
                // this frame's anchor and angle.
                if (t >= blade.release)
                {
                    blade.falling = true; blade.position = contactPoint; blade.rotation = Quaternion.Euler(0f, 0f, radians * Mathf.Rad2Deg); blade.drift = new Vector3(this.contactSign * (0.15f + Variety(blade.phase) * 0.25f), 0.15f, 0.45f); this.Released++; if (this.FirstRelease < 0f) this.FirstRelease = t; this.LastRelease = t;
                }
            }
            this.LeafAngleSpread = Mathf.Max(this.LeafAngleSpread, maximum - minimum);
            // workNormals change only for falling blades, so normals are uploaded only once any
            // blade has been released.
            foreach (Patch patch in this.patches) { patch.mesh.vertices = patch.work; if (Released > 0) patch.mesh.normals = patch.workNormals; }
        }
        private sealed class Strand
        {
            public readonly Vector3[] rest = new Vector3[Links + 1], points = new Vector3[Links + 1];
            public readonly Quaternion[] rotations = new Quaternion[Links];
            public readonly float[] angle = new float[Links], velocity = new float[Links], force = new float[Links];
        }
        private sealed class Patch { public Mesh mesh; public Renderer renderer; public Vector3[] rest, work, normals, workNormals; }
        private sealed class Blade
        {
            public Patch patch; public int start, lane, link; public float along, phase, stiffness;
            public float angle, velocity;
            public Vector3 at, stemOffset, position, drift;
            public bool falling, landed;
            public Quaternion rotation;
            public Vector3[] relative, deformed;
            public float[] tip;
            /// <summary>
            /// An infinite release means the blade is not yet reserved by Brush.
            /// </summary>
            public float release = float.PositiveInfinity, flutterRate;
            public int[] vertexMap;
        }
    }
}
