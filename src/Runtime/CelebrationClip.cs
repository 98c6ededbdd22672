/*
 * Stores a celebration pose animation as an asset: per-frame body offset, body and head rotations,
 * four two-segment limbs, source metadata and a head-pitch adjustment. TrySample checks the clip's
 * settings, then blends the two nearest frames at a given time, applies the head pitch and returns
 * a fade weight. MotionRevision hashes the timing, the head pitch and every frame into a lowercase
 * 64-character SHA-256 hex string. The source fields are not part of that hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace Torrinex
{
    public sealed class CelebrationClip : ScriptableObject
    {
        [Serializable] public struct Limb
        {
            public Vector3 upper;
            public Vector3 lower;
            public Quaternion endRotation;

            /// <summary>
            /// Vector3.Slerp turns the segment directions along an arc and blends their lengths
            /// linearly.
            /// </summary>
            public static Limb Lerp(Limb a, Limb b, float t)
            {
                return new Limb
                {
                    upper = Vector3.Slerp(a.upper, b.upper, t),
                    lower = Vector3.Slerp(a.lower, b.lower, t),
                    endRotation = Quaternion.Slerp(a.endRotation, b.endRotation, t),
                };
            }
        }

        [Serializable] public struct Frame
        {
            public Vector3 bodyOffset;
            public Quaternion bodyRotation;
            public Quaternion headRotation;
            public Limb leftArm, rightArm, leftLeg, rightLeg;

            /// <summary>
            /// The body offset blends linearly; every rotation and limb is slerped with the same t.
            /// </summary>
            public static Frame Lerp(Frame a, Frame b, float t)
            {
                return new Frame
                {
                    bodyOffset = Vector3.Lerp(a.bodyOffset, b.bodyOffset, t),
                    bodyRotation = Quaternion.Slerp(a.bodyRotation, b.bodyRotation, t),
                    headRotation = Quaternion.Slerp(a.headRotation, b.headRotation, t),
                    leftArm = Limb.Lerp(a.leftArm, b.leftArm, t),
                    rightArm = Limb.Lerp(a.rightArm, b.rightArm, t),
                    leftLeg = Limb.Lerp(a.leftLeg, b.leftLeg, t),
                    rightLeg = Limb.Lerp(a.rightLeg, b.rightLeg, t),
                };
            }
        }

        public string sourceUrl;
        public string license;
        public string sourceSha256;
        public string sourceTake;
        public float duration;
        public float sourceStartSeconds;
        public float sourceEndSeconds;
        public float frameRate = 30f;
        public Frame[] frames = Array.Empty<Frame>();
        [Range(-30f, 30f)] public float presentationHeadPitch;

        // Admission binds an accepted identity to this exact clip,
        // including motion and the head pitch.
        internal string MotionRevision()
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed, and disposing
                // the writer flushes it before ToArray.
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                {
                    // BinaryWriter writes this tag with a length prefix. The tag and the order of
                    // the writes below define the hash, so changing either changes every clip's
                    // revision.
                    writer.Write("torrinex-celebration-pose-v3");
                    writer.Write(duration);
                    writer.Write(frameRate);
                    writer.Write(presentationHeadPitch);
                    // A null frames array writes a count of 0, so it hashes the same as an empty
                    // one.
                    writer.Write(frames?.Length ?? 0);
                    if (frames != null) foreach (var f in frames) {
                        Vector(writer, f.bodyOffset); Rotation(writer, f.bodyRotation);
                        Rotation(writer, f.headRotation); LimbBytes(writer, f.leftArm);
                        LimbBytes(writer, f.rightArm); LimbBytes(writer, f.leftLeg);
                        LimbBytes(writer, f.rightLeg);
                    }
                }
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream.ToArray()))
                        .Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Floats are written as 4-byte little-endian values in x, y, z(, w) order.
        /// </summary>
        static void Vector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        static void Rotation(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        static void LimbBytes(BinaryWriter w, Limb l) { Vector(w, l.upper); Vector(w, l.lower); Rotation(w, l.endRotation); }

        public bool TrySample(
            float elapsed, out Frame pose, out float weight)
        {
            pose = default;
            weight = 0f;
            // Rejects a head pitch beyond ±30 degrees, a time outside [0, duration), fewer than
            // two frames, a duration outside (0, 15] and a frame rate outside [1, 60].
            if (!float.IsFinite(presentationHeadPitch)
                || Mathf.Abs(presentationHeadPitch) > 30f
                || !float.IsFinite(elapsed) || elapsed < 0f
                || elapsed >= duration
                || frames == null || frames.Length < 2
                || duration <= 0f || duration > 15f
                || frameRate < 1f || frameRate > 60f) return false;
            // Clamping holds the last frame when the duration outlasts the frames. At 30 fps,
            // elapsed 0.51 gives scaled 15.3, so frames 15 and 16 are blended at 0.3.
            var scaled = Mathf.Min(elapsed * frameRate, frames.Length - 1);
            var index = Mathf.FloorToInt(scaled);
            pose = Frame.Lerp(frames[index], frames[
                Mathf.Min(index + 1, frames.Length - 1)], scaled - index);
            // Pitch about the X axis is applied on top of the sampled head rotation.
            pose.headRotation = Quaternion.AngleAxis(presentationHeadPitch,
                Vector3.right) * pose.headRotation;

            // The weight ramps in over the first 0.2 s and out over the last 0.3 s. With duration
            // 2 and elapsed 0.1, it is SmoothStep(0.5) = 0.5 times 1, giving 0.5.
            weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.2f))
                * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((duration - elapsed) / 0.3f));
            return true;
        }
    }
}
