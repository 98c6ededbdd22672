/*
 * Stores a regular 3D grid of finite distance samples with a world origin and uniform cell size.
 * It answers point queries with a trilinearly interpolated distance and a central-difference
 * gradient, and round-trips the grid through a small binary format. Validate is the one gate for
 * grid shape, used by the constructor and by Read before any sample array is allocated. The sample
 * array is private and copied on construction, so a field never changes once built.
 */
using System.IO;
using UnityEngine;

namespace Torrinex
{
    // A signed distance field over a fixed volume, sampled trilinearly.
    public sealed class WearableDistanceField
    {
        const int Magic = 0x57444631;
        const int Version = 1;
        /// <summary>
        /// Upper bound on x*y*z. With each axis capped at 512 this is the tighter limit:
        /// 128×128×128 fits exactly, while 256×128×128 is rejected.
        /// </summary>
        public const int MaximumSamples = 2097152;

        /// <summary>
        /// Samples in x-fastest order, index = (z*Size.y + y)*Size.x + x, the same order Write
        /// emits and Read expects.
        /// </summary>
        readonly float[] values;
        readonly Vector3 originPoint;
        readonly Vector3Int gridSize;
        readonly float cellSize;

        public Vector3 Origin { get { return originPoint; } }
        public Vector3Int Size { get { return gridSize; } }
        public float Cell { get { return cellSize; } }
        public int SampleCount { get { return values.Length; } }
        /// <summary>
        /// World box of the region where TrySample succeeds. It is centred on the full grid but
        /// spans Size-3 cells per axis, one cell in from each face. For Size.x = 10 and Cell = 0.1
        /// the full extent is 0.9, but the box width is 0.7.
        /// </summary>
        public Bounds Domain
        {
            get
            {
                Vector3 Extent() => Vector3.Scale(Size - Vector3Int.one, Vector3.one * Cell);
                var minimum = Origin;
                var maximum = Origin + Extent();
                return new Bounds((minimum + maximum) * 0.5f, (Vector3)(Size - Vector3Int.one * 3) * Cell);
            }
        }

        public WearableDistanceField(Vector3 origin, Vector3Int size, float cell, float[] samples)
        {
            var count = Validate(origin, size, cell);
            // The array must hold exactly x*y*z samples; null or a wrong length fails before
            // anything is copied.
            if (samples != null && samples.Length == count) { } else { throw new InvalidDataException(caa.eei.brc()); }
            // Copied so that later writes to the caller's array cannot alter the field.
            values = (float[])samples.Clone();
            foreach (var value in values) if (!float.IsFinite(value)) throw new
                InvalidDataException(caa.eei.brD());
            originPoint = origin;
            gridSize = size;
            cellSize = cell;
        }

        static int Validate(Vector3 origin, Vector3Int size, float cell)
        {
            // Cell size must lie in [0.001, 1] and each axis in [4, 512], and the origin must be
            // finite.
            if (!finite(origin) || !float.IsFinite(cell) || cell < 0.001f || cell > 1f ||
                size.x < 4 || size.y < 4 || size.z < 4 || size.x > 512 || size.y > 512 ||
                size.z > 512) throw new InvalidDataException(caa.eei.brd());
            // Multiplied as long before the MaximumSamples check, so the int returned is always in
            // range.
            long count = (long)size.x * size.y * size.z;
            if (count > MaximumSamples) throw new InvalidDataException(caa.eei.brE());
            return (int)count;
        }

        public bool TrySample(Vector3 point, out float distance, out Vector3 gradient)
        {
            distance = float.PositiveInfinity;
            gradient = Vector3.zero;
            if (!finite(point)) return false;
            // Point in grid units: q.x = 1.5 lies halfway between samples x = 1 and x = 2.
            var q = (point - Origin) / Cell;
            // Keeps q at least one cell in from every face, so the ±1 neighbours used for the
            // gradient stay inside the grid. On rejection, distance stays +infinity and gradient
            // stays zero.
            if (q.x < 1 || q.y < 1 || q.z < 1 || q.x > Size.x - 2 || q.y > Size.y - 2 ||
                q.z > Size.z - 2) return false;
            distance = Sample(q);
            // Central differences one cell to each side span two cells; dividing by 2*Cell gives
            // change in distance per world unit.
            gradient = new Vector3(
                Sample(q + Vector3.right) - Sample(q - Vector3.right),
                Sample(q + Vector3.up) - Sample(q - Vector3.up),
                Sample(q + Vector3.forward) - Sample(q - Vector3.forward)) / (2 * Cell);
            return true;
        }

        float Sample(Vector3 q)
        {
            // Clamping to Size-2 keeps index+1 inside the grid. A coordinate on the last sample,
            // e.g. q.x = Size.x-1, gets c = Size.x-2 and tx = 1, which returns that last sample
            // exactly.
            int c = Mathf.Clamp(Mathf.FloorToInt(q.x), 0, Size.x - 2);
            int d = Mathf.Clamp(Mathf.FloorToInt(q.y), 0, Size.y - 2);
            int e = Mathf.Clamp(Mathf.FloorToInt(q.z), 0, Size.z - 2);
            float tx = q.x - c, ty = q.y - d, tz = q.z - e;
            int yStride = Size.x, zStride = Size.x * Size.y;
            // Flat index of corner sample (c, d, e); adding yStride or zStride steps one sample
            // along y or z.
            int p = (e * Size.y + d) * Size.x + c;

            float XLerp(int y, int z)
            {
                return Mathf.LerpUnclamped(values[y + z], values[y + z + 1], tx);
            }
            // Four x-interpolated edges at (y, z), (y+1, z), (y, z+1) and (y+1, z+1) are blended
            // by ty and then by tz.
            float c00 = XLerp(p, 0), c10 = XLerp(p + yStride, 0);
            float c01 = XLerp(p + zStride, 0), c11 = XLerp(p + zStride + yStride, 0);
            return Mathf.LerpUnclamped(
                Mathf.LerpUnclamped(c00, c10, ty),
                Mathf.LerpUnclamped(c01, c11, ty), tz);
        }

        /// <summary>
        /// The header is magic, version, origin, size and cell, 36 bytes, followed by four bytes
        /// per sample; the stream is left open for the caller.
        /// </summary>
        public void Write(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(Magic); writer.Write(Version);
                writer.Write(Origin.x); writer.Write(Origin.y); writer.Write(Origin.z);
                writer.Write(Size.x); writer.Write(Size.y); writer.Write(Size.z);
                writer.Write(Cell);
                foreach (var value in values) writer.Write(value);
            }
        }

        /// <summary>
        /// Header and shape are checked before the sample array is allocated, so a corrupt size is
        /// rejected rather than allocated. The constructor then rechecks the length and rejects
        /// non-finite samples. A short stream ends in the reader's end-of-stream exception.
        /// </summary>
        public static WearableDistanceField Read(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version) throw new
                InvalidDataException(caa.eei.bre());
            var origin = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var size = new Vector3Int(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            float cell = reader.ReadSingle();
            var samples = new float[Validate(origin, size, cell)];
            for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadSingle();
            return new WearableDistanceField(origin, size, cell, samples);
        }

        static bool finite(Vector3 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        }
    }
}
