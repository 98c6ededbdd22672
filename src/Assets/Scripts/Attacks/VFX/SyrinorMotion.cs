/*
 * Deforms the upper part of meshes with layered periodic motions plus a lean that trails the
 * object's movement. SyrinorMotionSpec validates its parameters and maps one mesh-local vertex to
 * its position at time t. SyrinorMotion.Attach accepts only a valid spec and records, for each
 * child MeshFilter, the vertices above anchorY and a working copy. Each LateUpdate smooths a lean
 * from the root's velocity. Then, at most 30 times a second and only while some renderer is
 * visible, it rewrites every recorded mesh from its rest vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class SyrinorMotionLayer
    {
        public string type;
        public float amplitude = 0.5f;
        public float period = 3f;
        /// <summary>
        /// Fraction of a cycle, 0 to 1, added to t / period in Deform.
        /// </summary>
        public float phase;
    }

    [Serializable]
    public sealed class SyrinorMotionSpec
    {
        public static readonly string[] Types = { "inhale", "exhale", "deepBreath", "sigh", "shoulderHike", "shoulderSag", "weightShift", "vagusOscillation" };
        public int version;
        public float anchorY, topY, centerX, centerZ, drag;
        public SyrinorMotionLayer[] layers;

        public bool Present => version != 0 || (layers != null && layers.Length != 0);

        /// <summary>Specs are rejected wholesale before they can alter a shared
        /// render mesh.</summary>
        public bool Valid
        {
            get
            {
                // Limits: version 1, 1 to 4 layers, anchorY 1.54 to 3, topY at least 0.05 above it
                // and at most 4, centres within ±0.5, drag 0 to 1.
                if (version != 1 || layers == null || layers.Length < 1 || layers.Length > 4 ||
                    !F(anchorY, 1.54f, 3f) || !F(topY, anchorY + 0.05f, 4f) ||
                    !F(centerX, -.5f, .5f) || !F(centerZ, -.5f, .5f) || !F(drag, 0f, 1f))
                    return false;
                return layers.All(l => l != null && Types.Contains(l.type) &&
                    F(l.amplitude, 0f, 1f) && F(l.period, .4f, 12f) && F(l.phase, 0f, 1f));
            }
        }
        static bool F(float n, float min, float max) => !float.IsNaN(n) && !float.IsInfinity(n) && n >= min && n <= max;

        public Vector3 Deform(Vector3 p, float t, Vector3 lean)
        {
            // Clamped height fraction, so everything at or above topY gets full weight.
            float w = Mathf.InverseLerp(anchorY, topY, p.y);
            if (w <= 0f) return p; // at or below the anchor stays exact
            // ribEase is already 1 at w = 0.25. square is w to the power 1.5 (0.125 at w = 0.25),
            // so effects scaled by it grow toward the top.
            float ribEase = Mathf.SmoothStep(0f, 1f, w * 4f), square = w * Mathf.Sqrt(w);
            float x = p.x - centerX, y = p.y - anchorY, z = p.z - centerZ;
            // Layers run in array order, each acting on what the previous one left, so reordering
            // changes the result.
            foreach (var l in layers)
            {
                float a = l.amplitude, angle = t / l.period + l.phase, phase = angle * 2f * Mathf.PI;
                float cycle = angle - Mathf.Floor(angle);
                switch (l.type)
                {
                    case "inhale": float s = Mathf.Sin(phase) * a * ribEase; y *= 1f + .06f * s; x *= 1f - .024f * s; z *= 1f - .024f * s; break;
                    // Turns up to 5·a degrees in the x-y plane, lagging by up to 1.6 radians at
                    // the top.
                    case "exhale": Turn(ref x, ref y, 5f * a * Mathf.Sin(phase - 1.6f * w) * square); break;
                    case "deepBreath": float hold = Mathf.Max(0f, Mathf.Sin(phase)); Turn(ref z, ref y, -7f * a * hold * hold * square); break;
                    case "sigh":
                        // Restarts every cycle at a·square and falls to about 1.8 percent of that
                        // (e^-4) by cycle end.
                        float decay = Mathf.Exp(-4f * cycle) * a * square;
                        x += .035f * decay * Mathf.Sin(6f * Mathf.PI * cycle);
                        z += .02f * decay * Mathf.Sin(4f * Mathf.PI * cycle);
                        y *= 1f - .04f * decay * Mathf.Sin(6f * Mathf.PI * cycle);
                        break;
                    case "shoulderHike":
                        // Weight is 0 within 0.12 of the centre line and 1 beyond 0.4. Sign(x)
                        // mirrors the turn, so both sides rise together.
                        float shoulder = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, .4f, Mathf.Abs(x))) * ribEase;
                        Turn(ref x, ref y, 16f * a * Mathf.Sin(phase) * shoulder * Mathf.Sign(x));
                        break;
                    case "shoulderSag":
                        // cos holds |sin(phase)|. At 0, y is scaled by 1 - 0.05·a·ribEase; at 1, y
                        // keeps its scale and lifts by 0.04·a·ribEase.
                        float cos = Mathf.Abs(Mathf.Sin(phase));
                        float falling = (1f - cos) * (1f - cos);
                        y = y * (1f - .05f * a * falling * falling * ribEase) + .04f * a * cos * ribEase; // includes recovery above rest
                        break;
                    case "weightShift":
                        // Starts once sin(phase) passes 0.3 and is full from 0.7. The jitter below
                        // runs on raw t at 88 and 71 rad/s, regardless of period.
                        float lateral = Mathf.SmoothStep(0f, 1f, (Mathf.Sin(phase) - .3f) / .4f);
                        x += .012f * a * lateral * Mathf.Sin(t * 88f) * ribEase;
                        z += .006f * a * lateral * Mathf.Sin(t * 71f + 1f) * ribEase;
                        break;
                    case "vagusOscillation":
                        x += .025f * a * Mathf.Sin(2f * phase + 9f * w) * square;
                        z += .015f * a * Mathf.Sin(2f * phase + 7f * w + 1f) * square;
                        y *= 1f + .06f * a * Mathf.Sin(3f * phase + 5f * w) * square;
                        break;
                }
            }
            // Lean is scaled by square and drag, so the anchor stays fixed and the top moves most.
            return new Vector3(x + centerX, y + anchorY, z + centerZ) + lean * (square * drag);
        }
        static void Turn(ref float a, ref float b, float degrees)
        {
            // Rotates (a, b) in their plane; a positive angle turns a toward b.
            float rd = degrees * Mathf.Deg2Rad, c = Mathf.Cos(rd), s = Mathf.Sin(rd), na = a * c - b * s, nb = a * s + b * c;
            a = na; b = nb;
        }
    }

    public sealed class SyrinorMotion : MonoBehaviour
    {
        sealed class Surface
        {
            public Mesh mesh; public Renderer renderer; public Vector3[] rest, work; public int[] moving;
        }
        readonly List<Surface> surfaces = new();
        SyrinorMotionSpec spec;
        Vector3 lean, leanVelocity, lastPosition;
        float next;
        bool primed;
        public const float Rate = 30f;
        public const float MaxLean = 0.07f;

        public SyrinorMotionSpec Spec => spec;
        public float LastSampleMilliseconds { get; private set; }

        public static SyrinorMotion Attach(GameObject root, SyrinorMotionSpec spec)
        {
            if (spec == null || !spec.Valid) throw new System.ArgumentException("invalid Syrinor motion");
            var motion = root.AddComponent<SyrinorMotion>();
            motion.spec = spec;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
            {
                // sharedMesh is edited in place, so every renderer using that mesh shows the
                // deformation.
                var mesh = filter.sharedMesh; var rest = mesh.vertices;
                // Matches Deform's early return: vertices at or below anchorY never move.
                var moving = Enumerable.Range(0, rest.Length).Where(i => rest[i].y > spec.anchorY).ToArray();
                if (moving.Length == 0) continue; // nothing above the anchor: stays rigid
                mesh.MarkDynamic();
                // Deformation can exceed the imported bounds. Expand them so
                // vertices are not frustum/shadow-culled at an edge.
                var bounds = mesh.bounds; bounds.Expand(.3f); mesh.bounds = bounds;
                // work starts as a full copy, so unmoved vertices keep rest positions when the
                // whole array is uploaded.
                motion.surfaces.Add(new Surface { mesh = mesh, renderer = filter.GetComponent<Renderer>(), rest = rest, work = (Vector3[])rest.Clone(), moving = moving });
            }
            return motion;
        }

        void LateUpdate()
        {
            var p = transform.position;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Inertia estimate for the visual lean.
            if (primed && dt > 0f)
            {
                var velocity = (p - lastPosition) / dt;
                // Suppress physically absurd spikes (e.g. teleports) instead of
                // impulsing the lean.
                if (velocity.sqrMagnitude > 3600f) velocity = Vector3.zero; // >60 m/s
                // Target opposes local velocity: 5 m/s along local z gives -0.03, within the 0.07
                // cap.
                var target = Vector3.ClampMagnitude(transform.InverseTransformDirection(velocity) * -0.006f, MaxLean);
                // Damped spring, stiffness 90 and damping 11. Velocity is stepped first, then lean
                // uses the new velocity.
                leanVelocity += ((target - lean) * 90f - leanVelocity * 11f) * dt;
                lean = Vector3.ClampMagnitude(lean + leanVelocity * dt, MaxLean);
            }
            // primed skips the first frame, which has no earlier position to difference.
            lastPosition = p; primed = true;
            float t = Time.unscaledTime;
            // Lean updates every frame; only the mesh rewrite is throttled to Rate and skipped
            // while nothing is visible.
            if (t < next || !surfaces.Any(s => s.renderer != null && s.renderer.isVisible)) return;
            next = t + 1f / Rate;
            Sample(t, lean);
        }

        public void Sample(float t, Vector3 followThrough)
        {
            float start = Time.realtimeSinceStartup;
            foreach (var s in surfaces)
            {
                // Each sample starts from rest vertices, so deformation never accumulates between
                // samples.
                foreach (int i in s.moving) s.work[i] = spec.Deform(s.rest[i], t, followThrough);
                s.mesh.SetVertices(s.work);
            }
            LastSampleMilliseconds = (Time.realtimeSinceStartup - start) * 1000f;
        }
    }
}
