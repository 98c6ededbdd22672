/*
 * Turns a fixed table of anchor points, once at type initialisation, into evenly spaced ring
 * centres on a closed loop. Index wraps every ring number, so callers can count rings without
 * bound while the course repeats. SkyRingProgress keeps that running count. Advance adds the rings
 * whose apertures a move crosses, in order, and Missed decides whether the next ring has been left
 * behind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // The generated ribbon: a 250-ring Catmull-Rom spine swept across the sky
    // as a closed loop. Ring normals point along the path.
    public static class SkyRingCourse
    {
        public const int Count = 250;
        public const int VisibleCount = 20;

        static readonly Vector3[] anchors =
        {
            new Vector3(-20f,  6.4f,  24f),
            new Vector3(-20f,   9f,  65f),  new Vector3( -20f,  20f, 110f),  new Vector3(-10f,  40f, 160f),
            new Vector3( 20f,  62f, 210f),  new Vector3(  75f,  78f, 250f),
            new Vector3(140f,  82f, 270f),  new Vector3( 205f,  87f, 280f),  new Vector3(265f, 100f, 260f),
            new Vector3(305f, 128f, 215f),  new Vector3( 315f, 175f, 155f),  new Vector3(350f, 225f, 125f),
            new Vector3(410f, 245f, 150f),  new Vector3( 445f, 244f, 215f),  new Vector3(430f, 230f, 280f),
            new Vector3(405f, 212f, 350f),  new Vector3( 420f, 210f, 425f),  new Vector3(465f, 222f, 485f),
            new Vector3(510f, 225f, 545f),  new Vector3( 500f, 198f, 610f),  new Vector3(450f, 147f, 660f),
            new Vector3(385f,  85f, 685f),  new Vector3( 320f,  44f, 670f),  new Vector3(260f,  31f, 630f),
            new Vector3(205f,  48f, 590f),  new Vector3( 155f,  95f, 610f),  new Vector3(105f, 160f, 660f),
            new Vector3( 40f, 215f, 695f),  new Vector3( -35f, 238f, 685f),  new Vector3(-100f, 235f, 640f),
            new Vector3(-155f, 203f, 580f),  new Vector3( -205f, 152f, 535f),  new Vector3(-275f, 105f, 540f),
            new Vector3(-335f,  88f, 590f),  new Vector3( -400f, 112f, 625f),  new Vector3(-465f, 160f, 595f),
            new Vector3(-505f, 202f, 530f),  new Vector3(-500f, 211f, 455f), new Vector3(-450f, 190f, 395f),
            new Vector3(-385f, 140f, 365f), new Vector3(-330f,  82f, 320f), new Vector3(-285f,  42f, 265f),
            new Vector3(-270f,  35f, 195f), new Vector3(-300f,  58f, 125f), new Vector3(-300f,  80f,  55f),
            new Vector3(-250f,  84f,  -5f), new Vector3(-185f,  65f, -50f), new Vector3(-110f,  38f, -65f),
            new Vector3( -50f,  16f, -45f), new Vector3( -20f,  6.4f, -12f)
        };

        /// <summary>
        /// Static initialisers run in declaration order, so anchors must stay declared above this
        /// field.
        /// </summary>
        static readonly Vector3[] points = Spine();

        static Vector3[] Spine()
        {
            var dense = new List<Vector3>();
            var lengths = new List<float>();
            float length = 0f;
            // Each segment runs from anchors[s] to anchors[s + 1] and uses the neighbours on
            // either side as control points. Wrapped indices make the last segment end at the
            // first anchor.
            for (int s = 0; s < anchors.Length; s++)
            {
                const int steps = 32;
                for (int i = 0; i < steps; i++)
                {
                    float t = i / (float)steps, u = t * t, v = u * t;
                    Vector3 p = anchors[(s + anchors.Length - 1) % anchors.Length], q = anchors[s],
                        r = anchors[(s + 1) % anchors.Length], w = anchors[(s + 2) % anchors.Length];
                    // Uniform Catmull-Rom in power form gives q at t = 0 and r at t = 1. Sampling
                    // t only up to 31/32 leaves each segment's end point to the next segment.
                    Vector3 point = .5f * (2f * q + (-p + r) * t + (2f * p - 5f * q + 4f * r - w) * u + (-p + 3f * q - 3f * r + w) * v);
                    if (dense.Count > 0) length += Vector3.Distance(dense[dense.Count - 1], point);
                    dense.Add(point); lengths.Add(length);
                }
            }
            length += Vector3.Distance(dense[dense.Count - 1], anchors[0]);
            // The loop closes on anchors[0], the spline's first point, so the cumulative lengths
            // cover the whole loop.
            dense.Add(anchors[0]); lengths.Add(length);
            var result = new Vector3[Count];
            int cursor = 1;
            for (int n = 0; n < Count; n++)
            {
                // Ring n sits at fraction n/Count of the arc length, so rings are evenly spaced
                // along the path rather than per anchor. n = 0 gives d = 0, which lands on
                // anchors[0]. The cursor only moves forward and never passes the closing sample,
                // because d stays below length.
                float d = length * n / Count;
                while (lengths[cursor] < d) cursor++;
                result[n] = Vector3.Lerp(dense[cursor - 1], dense[cursor], Mathf.InverseLerp(lengths[cursor - 1], lengths[cursor], d));
            }
            return result;
        }

        /// <summary>
        /// Wraps any ring number, negatives included, into 0..Count-1: -1 gives 249 and 251 gives
        /// 1.
        /// </summary>
        public static int Index(int ring) => ((ring % Count) + Count) % Count;

        public static Vector3 Centre(int ring) => points[Index(ring)];

        // Tangent of the ribbon: the ring's "forward" normal.
        public static Vector3 Forward(int ring) =>
            Index(ring) != 0 ? (Centre(ring + 1) - Centre(ring - 1)).normalized : Vector3.forward;

        /// <summary>
        /// Shrinks linearly from 6.4 at index 0 to 4.0 at index 170 and stays there; index 85 gives
        /// 5.2. Because the index wraps, every lap starts again at 6.4.
        /// </summary>
        public static float Radius(int ring) =>
            Mathf.Lerp(6.4f, 4.0f, Mathf.Clamp01(Index(ring) / 170f));

        public static string Stage(int ring)
        {
            // Bands of 25 rings: index 0–24 is Ground, each later name covers two bands, and only
            // indices 225–249 reach the default.
            switch (Index(ring) / 25)
            {
                case 0: return "Ground";
                case 1: return "Orange Countryside";
                case 2: return "Orange Countryside";
                case 3: return "Purple Groves";
                case 4: return "Purple Groves";
                case 5: return "Turquoise Clouds";
                case 6: return "Turquoise Clouds";
                case 7: return "Pink Clouds";
                case 8: return "Pink Clouds";
                default: return "Purple Clouds";
            }
        }

        // Tests the move, raised from the feet to body height, against the
        // ring's aperture with a slightly reduced radius.
        public static bool Crossed(int ring, Vector3 fromFeet, Vector3 toFeet) =>
            TrialChamber.CrossesAperture(fromFeet + Vector3.up * 0.85f, toFeet + Vector3.up * 0.85f,
                Centre(ring), -Forward(ring), Radius(ring) * 0.99f);

        // Distance to the nearest point on the current leg between the
        // previous ring's centre and the target's.
        public static float DistanceFromLeg(int ring, Vector3 feet)
        {
            Vector3 a = Centre(ring - 1), b = Centre(ring) - a, p = feet + Vector3.up * 0.85f;
            // Clamping the projection parameter to 0..1 measures points before or beyond the leg
            // to its nearer end.
            return Vector3.Distance(p, a + b * Mathf.Clamp01(Vector3.Dot(p - a, b) / b.sqrMagnitude));
        }
    }

    public sealed class SkyRingProgress
    {
        /// <summary>
        /// The total of rings passed across all laps. It also names the next target ring, since
        /// Centre and Forward wrap it through Index.
        /// </summary>
        public int Passed { get; private set; }

        public int Lap => Passed / SkyRingCourse.Count;

        /// <summary>
        /// The upper bound equals int.MaxValue minus Count.
        /// </summary>
        public void Restore(int passed) => Passed = Mathf.Clamp(passed, 0, 2147483397);

        public void Reset() => Passed = 0;

        public int Advance(Vector3 from, Vector3 to)
        {
            // Loading, death, bounce, or level snap creates an impossible stride:
            // never turn that transform into a batch of rings.
            if ((to - from).sqrMagnitude > 120f * 120f) return 0;
            int before = Passed;
            int guard = 0;
            while (guard++ < 8 && SkyRingCourse.Crossed(Passed, from, to)) Passed++;
            return Passed - before;
        }

        // The next ring counts as missed once the player is well past its plane,
        // or lands far below a ring that hangs high above the ground.
        public bool Missed(Vector3 from, Vector3 to, bool grounded)
        {
            if (Passed == 0) return false;
            Vector3 centre = SkyRingCourse.Centre(Passed), forward = SkyRingCourse.Forward(Passed);
            float current = Vector3.Dot(to + Vector3.up * .85f - centre, forward);
            // Being past the plane by more than twice the radius counts as a miss, e.g. more than
            // 8 units beyond a ring of radius 4.0.
            if (current > SkyRingCourse.Radius(Passed) * 2f) return true;
            if (grounded && centre.y > 10f && to.y < centre.y - 10f) return true;
            return false;
        }
    }
}
