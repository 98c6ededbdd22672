using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One primitive from an in-game collection mesh.</summary>
    [Serializable] public sealed class SyrinorMeshPart
    {
        public string name;
        public string texture;
        /// <summary>Per-vertex vec3.</summary>
        public float[] positions;
        public float[] normals;
        /// <summary>Per-vertex vec2.</summary>
        public float[] uvs;
        public float[] colors;
        public float[] color;
        public int[] triangles;
        public bool skin;
        public string cloth;
        public string shading;
        public float smoothness, metallic;
        public float[] emission;
        public bool tailoredCloth, tailoredSkin, tailoredEye;
    }

    [Serializable] public sealed class SyrinorMeshData
    {
        public string format;
        public SyrinorMeshPart[] parts;
        public SyrinorMotionSpec motion;
        /// <summary>
        /// These are read by Parts only for native formats.
        /// </summary>
        public CollectionComponent[] components;

        /// <summary>Native formats gather the parts of every component; otherwise the flat
        /// part list is used.</summary>
        public IEnumerable<SyrinorMeshPart> Parts =>
            components != null && SyrinorAsset.IsNativeFormat(format)
                ? components.SelectMany(c => c.parts) : parts;
    }

    /// <summary>Bounded offset, rotation and scale knobs; the defaults are the identity
    /// placement. Rotation is pitch * yaw * roll.</summary>
    [Serializable] public class SyrinorPlacement
    {
        public float x, y, z;
        public float pitch, yaw, roll;
        /// <summary>
        /// All fields at their defaults lie inside the Valid ranges, so a new instance is valid.
        /// </summary>
        public float scale = 1;

        /// <summary>
        /// Bounds are inclusive, so scale 1.20 passes and 1.21 fails. NaN or infinity in any field
        /// fails.
        /// </summary>
        public bool Valid =>
            A(x, -.06f, .06f) && A(y, -.04f, .06f) && A(z, -.06f, .06f) &&
            A(pitch, -15, 15) && A(yaw, -35, 35) && A(roll, -15, 15) && A(scale, .90f, 1.20f);

        private static bool A(float a, float b, float c) =>
            !float.IsNaN(a) && !float.IsInfinity(a) && a >= b && a <= c;

        /// <summary>
        /// Angles are in degrees. In the product, roll is applied to a vector first, then yaw, then
        /// pitch.
        /// </summary>
        public Quaternion Rotation => Quaternion.AngleAxis(pitch, Vector3.right) *
            Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.forward);

        /// <summary>
        /// The JSON round trip gives an independent instance holding only serialized fields. A
        /// subclass comes back as a plain SyrinorPlacement.
        /// </summary>
        public SyrinorPlacement Copy() => JsonUtility.FromJson<SyrinorPlacement>(JsonUtility.ToJson(this));
    }
}
