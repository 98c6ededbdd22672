using UnityEngine;

namespace Torrinex
{
    public static class WizardProportions
    {
        public const float HeadScale = 1.18f;

        static readonly Vector3 Neckline = new(0f, 1.10f, 0f);

        // The single mapping from the authored costume to the wearer, scaled about
        // the neckline.
        public static Vector3 Point(Vector3 authored, float scale = HeadScale)
        {
            // Points on the neckline stay put. With the default scale, y 1.60 becomes 1.69.
            return Neckline + (authored - Neckline) * scale;
        }

        public static Vector3 Offset(float scale = HeadScale)
        {
            // This is where the origin lands under Point, -0.198 in y at 1.18.
            return Neckline * (1f - scale);
        }

        // A rest rotation is about the centre of the head, but a part hung further
        // forward or set higher above it is a *different distance* from that centre
        // and is carried a *different way* by the same turn. Rotating about the
        // origin and translating would therefore draw it somewhere else. The
        // translation closes that rotation about the origin, so a part stands at the
        // same place relative to the head whatever pose gives it its body's shape.
        public static void Pose(Transform region, Quaternion rotation, float scale)
        {
            if (region == null) return;

            // With the default scale, the head centre at 1.16 maps to about 1.1708.
            var centre = Point(new Vector3(0f, 1.16f, 0f), scale);
            region.localScale = Vector3.one * scale;
            region.SetLocalPositionAndRotation(
                centre - rotation * centre + rotation * Offset(scale), rotation);
        }
    }
}
