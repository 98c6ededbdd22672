/*
 * Checks a looping keyframe track and plays it as an offset on a transform's rest pose.
 * SyrinorKeyframes holds the track and decides whether it is usable. SyrinorKeyframeMotion samples
 * it each LateUpdate with unscaled time: it wraps the time into one loop, finds the two keys
 * around it and their wrapped neighbours, and interpolates position, Euler rotation and scale per
 * axis. The rest pose is captured once, on the first Sample or Rest call, and every pose is
 * rebuilt from it.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class SyrinorKeyframes
    {
        public float duration = 4f;
        public float phase;
        public SyrinorKeyframe[] keys;

        public bool Valid
        {
            get
            {
                // Limits: duration 0.25 to 30, phase 0 to 30, and 2 to 128 keys.
                if (!Finite(duration, 0.25f, 30f) || !Finite(phase, 0f, 30f)
                    || keys == null || keys.Length < 2 || keys.Length > 128)
                    return false;
                float previous = -1f;
                foreach (var key in keys)
                {
                    // Key times must stay inside the loop and strictly increase, so no segment has
                    // zero length. Each channel needs exactly three in-range values.
                    if (key == null || !Finite(key.time, 0f, duration) || key.time <= previous
                        || !Finite(key.position, -1f, 1f) || !Finite(key.rotation, -360f, 360f) || !Finite(key.scale, 0.05f, 4f))
                        return false;
                    previous = key.time;
                }
                // Sample treats the last key as the first pose again and takes wrap neighbours
                // from keys[1] and keys[last - 1], so the two end poses must match exactly.
                var first = keys[0]; var last = keys[keys.Length - 1];
                // The loop must close: it spans the whole duration and ends on its starting pose.
                return first.time == 0f && Mathf.Abs(last.time - duration) < 0.0001f
                    && first.position.SequenceEqual(last.position)
                    && first.rotation.SequenceEqual(last.rotation)
                    && first.scale.SequenceEqual(last.scale);
            }
        }
        static bool Finite(float a, float b, float c) => float.IsFinite(a) && a >= b && a <= c;
        static bool Finite(float[] a, float b, float c) => a != null && a.Length == 3 && a.All(v => Finite(v, b, c));
    }

    /// <summary>Periodic monotone cubic Hermite motion applied on top of the
    /// transform's captured rest pose.</summary>
    public sealed class SyrinorKeyframeMotion : MonoBehaviour
    {
        public SyrinorKeyframes motion;
        Vector3 restPosition, restScale;
        Quaternion restRotation;
        bool captured;

        void Capture()
        {
            if (captured) return;
            restPosition = transform.localPosition; restRotation = transform.localRotation; restScale = transform.localScale; captured = true;
        }
        void LateUpdate() => Sample(Time.unscaledTime);

        /// <summary>
        /// Weighted harmonic mean of the neighbouring slopes. With both intervals 1 and slopes 1
        /// and 3, w0 = w1 = 3 and the result is 6 / (3 + 1) = 1.5. A zero or sign-changing slope
        /// gives a flat tangent, so no segment overshoots its keys.
        /// </summary>
        static float Tangent(float before, float after, float beforeTime, float afterTime)
        {
            // Preserve the ascent/descent rather than overshooting a silhouette hinge.
            if (before == 0f || after == 0f || Mathf.Sign(before) != Mathf.Sign(after)) return 0f;
            float w0 = 2f * afterTime + beforeTime, w1 = afterTime + 2f * beforeTime;
            return (w0 + w1) / (w0 / before + w1 / after);
        }
        static float Curve(float previous, float a, float b, float next, float beforeTime, float span, float afterTime, float u, bool angle)
        {
            // For angles the differences take the short way round, so 350 to 10 counts as +20
            // degrees.
            float inSlope = angle ? Mathf.DeltaAngle(previous, a) : a - previous;
            float delta = angle ? Mathf.DeltaAngle(a, b) : b - a;
            float outSlope = angle ? Mathf.DeltaAngle(b, next) : next - b;
            float m0 = Tangent(inSlope / beforeTime, delta / span, beforeTime, span) * span;
            float m1 = Tangent(delta / span, outSlope / afterTime, span, afterTime) * span;
            float u2 = u * u, u3 = u2 * u;
            // Hermite form with the end value written as a + delta. It returns a at u = 0 and a +
            // delta at u = 1, with tangents scaled by span into u units.
            return a + (-2f * u3 + 3f * u2) * delta + (u3 - 2f * u2 + u) * m0 + (u3 - u2) * m1;
        }
        static Vector3 Curve(float[] previous, float[] a, float[] b, float[] next,
            float beforeTime, float span, float afterTime, float u, bool angle = false)
            => new Vector3(
                Curve(previous[0], a[0], b[0], next[0], beforeTime, span, afterTime, u, angle),
                Curve(previous[1], a[1], b[1], next[1], beforeTime, span, afterTime, u, angle),
                Curve(previous[2], a[2], b[2], next[2], beforeTime, span, afterTime, u, angle));

        public void Sample(float seconds)
        {
            if (motion?.keys == null || motion.keys.Length < 2) return;
            Capture();
            var keys = motion.keys; int last = keys.Length - 1;
            float t = Mathf.Repeat(seconds + motion.phase, motion.duration);
            // Picks the first key at or after t, capped at the last one. i starts at 1, so keys[i
            // - 1] always exists.
            int i = 1; while (i < last && keys[i].time < t) i++;
            var a = keys[i - 1]; var b = keys[i];
            // Wrap neighbours skip the duplicated end key, and the duration is added so gaps stay
            // positive. With times 0, 1, 3, 4 and t = 0.5, previous is at 3 and beforeTime is 0 -
            // 3 + 4 = 1.
            var previous = keys[i == 1 ? last - 1 : i - 2];
            var next = keys[i == last ? 1 : i + 1];
            float span = b.time - a.time;
            float beforeTime = a.time - previous.time + (i == 1 ? motion.duration : 0f);
            float afterTime = next.time - b.time + (i == last ? motion.duration : 0f);
            float u = Mathf.InverseLerp(a.time, b.time, t);
            // Keys are offsets: position adds to rest, rotation follows rest, scale multiplies
            // rest. Zero position and rotation with unit scale reproduce the rest pose.
            transform.localPosition = restPosition + Curve(previous.position, a.position, b.position, next.position,
                beforeTime, span, afterTime, u);
            transform.localRotation = restRotation * Quaternion.Euler(Curve(previous.rotation, a.rotation, b.rotation, next.rotation,
                beforeTime, span, afterTime, u, angle: true));
            transform.localScale = Vector3.Scale(restScale, Curve(previous.scale, a.scale, b.scale, next.scale,
                beforeTime, span, afterTime, u));
        }
        public void Rest() { Capture(); transform.localPosition = restPosition; transform.localRotation = restRotation; transform.localScale = restScale; }
    }
}
