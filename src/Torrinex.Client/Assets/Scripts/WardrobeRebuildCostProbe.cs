/*
 * Measures how much it costs to rebuild a wardrobe look on a live wizard. Each pass applies the
 * look through SetLook and records the wall time, the gen-0 collections, the change in heap size
 * and the profiled spans reported through Hitches. After the passes, it counts the renderers,
 * vertices and distinct base-map textures of the final result. Summary turns a result into one
 * line of text using the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Torrinex
{
    /// <summary>
    /// Isolated rebuild measurements for wardrobe looks.
    /// </summary>
    public static class WardrobeRebuildCostProbe
    {
        [Serializable]
        public sealed class Span
        {
            public string name; public int calls; public double ms; public long bytes;
        }
        [Serializable]
        public sealed class Rebuild { public int pass; public double wallMs; public int gcCollections; public long allocatedBytes; public Span[] spans; }
        [Serializable]
        public sealed class LookCost
        {
            public string name; public string[] items; public int renderers, vertices, textures; public long texturePixelBytes; public Rebuild[] rebuilds;
        }
        /// <summary>Measures repeated visible rebuilds of one candidate look.</summary>
        public static LookCost Measure(WizardAppearance wizard, string name, Oddment[] items, int passes = 4)
        {
            LookCost look = new LookCost { name = name, items = items.Select(i => i.id).ToArray(), rebuilds = new Rebuild[passes] };
            for (int pass = 0; pass < passes; pass++)
            {
                Dictionary<string, Span> spans = new Dictionary<string, Span>();
                // Sums calls, time and bytes per span name for this pass only. The dictionary is
                // new on each pass.
                void record(string spanName, double ms, long bytes)
                {
                    if (!spans.TryGetValue(spanName, out Span entry)) spans[spanName] = entry = new Span { name = spanName };
                    entry.calls++;
                    entry.ms += ms;
                    entry.bytes += bytes;
                }
                Hitches.Profiled += record;
                int beforeGc = GC.CollectionCount(0);
                // The heap reading is taken without forcing a collection. If a collection runs
                // during SetLook, allocatedBytes can come out smaller than what was actually
                // allocated, or even negative.
                long before = GC.GetTotalMemory(false);
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                try { wizard.Wardrobe.SetLook(items, true); }
                finally { Hitches.Profiled -= record; }
                // Converts Stopwatch ticks to milliseconds. For example, 50,000 ticks at a
                // frequency of 10,000,000 gives 5.0 ms.
                double wall = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // The look has to be ready as soon as SetLook returns. Otherwise the pass throws,
                // and the message says whether the look failed or has not settled yet.
                if (!wizard.Wardrobe.LookReady)
                    throw new InvalidOperationException("Rebuild cost "+name+(wizard.Wardrobe.LookFailed?" is unavailable":" did not settle"));
                look.rebuilds[pass] = new Rebuild { pass = pass, wallMs = wall, gcCollections = GC.CollectionCount(0) - beforeGc, allocatedBytes = GC.GetTotalMemory(false) - before, spans = spans.Values.OrderByDescending(s => s.ms).ToArray() };
            }
            Renderer[] materials = wizard.GetComponentsInChildren<Renderer>();
            look.renderers = materials.Length;
            look.vertices = wizard.GetComponentsInChildren<MeshFilter>().Sum(f => f.sharedMesh == null ? 0 : f.sharedMesh.vertexCount);
            Texture2D[] visible = materials.SelectMany(r => r.sharedMaterials).Where(m => m != null && m.HasProperty("_BaseMap")).Select(m => m.GetTexture("_BaseMap") as Texture2D).Where(t => t != null).Distinct().ToArray();
            look.textures = visible.Length;
            // Estimates 4 bytes per pixel, plus one third more when the texture has mipmaps. A
            // 1024x1024 mipmapped texture gives 4,194,304 × 4/3, which truncates to 5,592,405
            // bytes.
            look.texturePixelBytes = visible.Sum(t => (long)(t.width * t.height * 4L * (t.mipmapCount > 1 ? 4 / 3.0 : 1)));
            return look;
        }
        public static string Summary(LookCost look)
        {
            // Each pass appears as wall ms / collections / MB, where MB is bytes divided by
            // 1,048,576. For example, 12.34 ms, 1 collection and 2,097,152 bytes become
            // "12.3/1gc/2.0MB".
            string rebuilds=string.Join(" ",look.rebuilds.Select(r=>FormattableString.Invariant($"{r.wallMs:0.0}/{r.gcCollections}gc/{r.allocatedBytes/1048576.0:0.0}MB")));
            // Lists the four most expensive spans from the last pass only. Last() needs at least
            // one pass, so a result measured with passes = 0 cannot be summarized.
            IEnumerable<string> named=look.rebuilds.Last().spans.Take(4).Select(s=>FormattableString.Invariant($"{s.name} {s.ms:0.0}"));
            return FormattableString.Invariant($"{look.name}: {rebuilds}; renderers {look.renderers}; vertices {look.vertices}; textures {look.textures}, {look.texturePixelBytes/1048576.0:0.0}MB; {string.Join(", ",named)}");
        }
    }
}
