/*
 * Holds baked collision capsules keyed by a hash of a mesh and its placement. Key writes the
 * algorithm version, scale, fixed parameters, matrix and packed mesh data to a stream and hashes
 * it. Find indexes the entries by key on demand and reports a miss, a recorded rejection, or
 * shapes rebound to the caller's anchor.
 */
#nullable enable
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace Torrinex
{
    public sealed class WearableContactBake : ScriptableObject
    {
        /// <summary>
        /// Key writes this value first, and Find misses for every key while the asset's version
        /// differs, so raising it retires all stored entries.
        /// </summary>
        public const int AlgorithmVersion = 1;
        [Serializable] public sealed class Entry
        {
            public string? key, method, rejection;
            public bool accepted;
            public WearableSurfaceRecipe.Capsule[] shapes = Array.Empty<WearableSurfaceRecipe.Capsule>();
        }
        public int version = AlgorithmVersion;
        public Entry[] entries = Array.Empty<Entry>();

        // The lookup is rebuilt whenever the entries array changes.
        System.Collections.Generic.Dictionary<string, Entry>? lookup;
        /// <summary>
        /// The array instance last indexed; a different instance, or OnValidate clearing both
        /// fields, makes the next Find rebuild the index.
        /// </summary>
        Entry[]? indexed;
        void OnValidate() { lookup = null; indexed = null; }
        /// <summary>
        /// Returns false for a miss, true with a message and null shapes for a rejected entry, and
        /// true with shapes for an accepted one. Malformed data throws InvalidDataException instead
        /// of being skipped.
        /// </summary>
        public bool Find(string key, Transform anchor, out System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>? shapes, out string? rejection)
        {
            shapes = null; rejection = null;
            if (version != AlgorithmVersion) return false;
            if (lookup == null || indexed != entries)
            {
                lookup = new System.Collections.Generic.Dictionary<string, Entry>();
                foreach (Entry candidate in entries)
                {
                    // One null entry, empty key or duplicate key fails the whole index, not just
                    // that entry.
                    if (candidate == null || string.IsNullOrEmpty(candidate.key) || lookup.ContainsKey(candidate.key!))
                        throw new InvalidDataException("WearableContactBake has an invalid or duplicate entry.");
                    lookup.Add(candidate.key!, candidate);
                }
                indexed = entries;
            }
            if (!lookup.TryGetValue(key, out Entry? entry)) return false;
            if (!entry.accepted)
            {
                rejection = entry.rejection ?? "The committed contact bake recorded this render as rejected.";
                return true;
            }
            // Accepted entries must carry 1 to 192 shapes, each with a null stored anchor, finite
            // ends and a radius in (0, 3].
            if (entry.shapes == null || entry.shapes.Length == 0 || entry.shapes.Length > 192)
                throw new InvalidDataException("WearableContactBake contains an invalid authored shape count.");
            shapes = new System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>(entry.shapes.Length);
            foreach (WearableSurfaceRecipe.Capsule source in entry.shapes)
            {
                if (source.anchor != null || !Finite(source.a) || !Finite(source.b) || !float.IsFinite(source.radius)
                    || source.radius <= 0f || source.radius > 3f)
                    throw new InvalidDataException("WearableContactBake contains an invalid shape.");
                WearableSurfaceRecipe.Capsule shape = source;
                // Shapes are stored without an anchor, and the caller's anchor is filled in on
                // each returned shape.
                shape.anchor = anchor;
                shapes.Add(shape);
            }
            return true;
        }

        public static string Key(Mesh mesh, Matrix4x4 matrix, float units, bool transient = false)
        {
            using var hitch = Hitches.Measure("WearableContactBake.Key");
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(AlgorithmVersion);
            WearableHashWriter.WriteFloatBits(writer, units);
            WearableHashWriter.WriteFloatBits(writer, 0.003f);
            WearableHashWriter.WriteFloatBits(writer, 0.006f);
            writer.Write(64);
            WearableHashWriter.WriteFloatBits(writer, WearableBodyShell.SampleSpacing);
            for (int i = 0; i < 16; i++) WearableHashWriter.WriteFloatBits(writer, matrix[i]);
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            WearableHashWriter.WritePacked(writer, vertices);
            WearableHashWriter.WritePacked(writer, triangles);
            // Only stream.Length bytes of GetBuffer are hashed, since the buffer can be longer
            // than what was written.
            writer.Flush();
            // Transient keys only identify an in-memory cache entry, so a 128-bit non-cryptographic hash suffices.
            if (transient) return Hash128.Compute(stream.GetBuffer(), 0, (int)stream.Length).ToString();
            using SHA256 sha256 = SHA256.Create();
            // Persistent keys are Base64 SHA-256 digests, the form Generate passes to Find; its
            // own cache uses the transient Hash128 text.
            return Convert.ToBase64String(sha256.ComputeHash(stream.GetBuffer(), 0, (int)stream.Length));
        }
        // Non-finite data is rejected before any arithmetic uses it.
        static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    }
}
