/*
 * Measures, per sampled frame, the CPU time and managed allocation of wearable cloth work across a
 * group of wizards, and reads GPU frame times, then writes a JSON receipt and a per-frame CSV.
 * Measure is a coroutine that builds its own wizards or adopts live ones, waits for their rigs,
 * runs 120 warmup frames, and then hooks MagicaManager simulation callbacks and Hitches.Profiled
 * for the sampled frames. The local hooks share sampleIndex, so they record only while a sample is
 * open. WithinBudget later reads the JSON back and checks the production total against the
 * caller's limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Per-frame wearable solver, publication and allocation cost receipts</summary>
    public static class WearableCostProbe
    {
        /// <summary>
        /// Statistics for one scope over the sampled frames: the times come from the sorted
        /// per-frame values, and allocatedBytes is the sum across all frames.
        /// </summary>
        [Serializable]
        sealed class Metric
        {
            public string scope;
            public double meanMs, p50Ms, p95Ms, maxMs;
            public long allocatedBytes;
        }

        /// <summary>
        /// Serialized with JsonUtility, so only these public fields reach the file and WithinBudget
        /// reads the same shape back.
        /// </summary>
        [Serializable]
        sealed class Receipt
        {
            public string item, platform, cpu, gpu;
            public string[] bodies, companions;
            public int frames, solverFrames, publicationFrames, bones, contactShapes, layerContacts,
                renderVertices;
            public int width, height, gpuFrames;
            public bool frameTimingEnabled, normalMatch;
            public int allSolversVisibleFrames;
            public bool valid, productionAccepted;
            /// <summary>
            /// These stay at -1 when no GPU frame timing was captured during sampling.
            /// </summary>
            public double gpuMeanMs = -1, gpuP95Ms = -1;
            public List<Metric> metrics = new List<Metric>();
        }

        /// <summary>Runs four normal culled wearables, or a diagnostic duplicate-render proof</summary>
        public static IEnumerator Measure(Oddment item, Oddment[] companions, Oddment[] catalog,
            Material material, Camera camera, string output, bool runtimeLayers,
            WizardAppearance[] liveWizards = null, int sampleFrames = 240, string[] liveBodyProfiles = null)
        {
            // Live body profiles must pair one-to-one with live wizards, or the call throws; the
            // default four profiles pair with the four wizards built below.
            var bodies = liveBodyProfiles ?? new[] { BodyProfile.Male, BodyProfile.Female, BodyProfile.Tiny, BodyProfile.Height };
            if (liveBodyProfiles != null && (liveWizards == null || liveBodyProfiles.Length != liveWizards.Length))
                throw new InvalidOperationException(nameof(liveBodyProfiles));
            // Without live wizards this is four empty slots that the loop fills, and normalMatch
            // stays false, which selects the diagnostic path.
            var wizards = liveWizards ?? new WizardAppearance[4];
            var normalMatch = liveWizards != null;
            var result = new Receipt { item = item.id, platform = Application.platform.ToString(),
                cpu = SystemInfo.processorType, gpu = SystemInfo.graphicsDeviceName,
                normalMatch = normalMatch, bodies = bodies,
                companions = companions.Select(i => i.id).ToArray() };
            var gpuTimes = new List<double>(sampleFrames);
            // A single-element buffer reused by every ReadGpu call.
            var gpuTimings = new FrameTiming[1];
            ulong lastGpu = 0;

            result.frameTimingEnabled = FrameTimingManager.IsFeatureEnabled();
            // The actual screen size is read only after warmup, because the new resolution may not
            // apply at once.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            // Order matters: slots 0 and 1 are filled by the solver hooks, 2 to 6 by CaptureHitch
            // matching by name, slot 7 holds their sum, and the last slot holds the whole frame.
            var names = new[] { "solverSimulation", "solverPublication", "headTransform", "facialPose", "collision",
                "presentationTransform", "layerContacts", "production", normalMatch ? "fullCycle" : "replicatedDuplicatePresentation" };
            // With nine names, totalIndex is 7 ("production") and fullCycleIndex is 8.
            var totalIndex = names.Length - 2;
            var fullCycleIndex = names.Length - 1;
            var times = new double[names.Length, sampleFrames];
            var allocations = new long[names.Length, sampleFrames];
            // -1 means no sample is open, so the hooks ignore calls during warmup and after
            // sampling.
            var sampleIndex = -1;
            var simulationStart = 0L;
            var simulationAllocated = 0L;
            var publicationStart = 0L;
            var publicationAllocated = 0L;
            var simulationHookInstalled = false;

            try
            {
                for (var i = 0; i < wizards.Length; i++)
                {
                    var wizard = wizards[i];
                    // In the diagnostic path each wizard is built from the catalog entry whose id
                    // matches its body, plus the companions and the measured item.
                    if (!normalMatch)
                    {
                        wizard = new GameObject("CostProbe").AddComponent<WizardAppearance>();
                        wizards[i] = wizard;
                        wizard.enabled = false;
                        wizard.clothPresets = new[] { material };
                        wizard.trimPresets = new[] { material };
                        wizard.Build();
                        wizard.Wardrobe.LayerContactsEnabled = runtimeLayers;
                        wizard.Wardrobe.SetLook(
                            catalog.Where(c => c.id == bodies[i]).Concat(companions).Append(item), false);
                        wizard.PoseShowcase(1f);
                        // For i = 0..3 this puts the wizards at x = -2.1, -0.7, 0.7 and 2.1.
                        wizard.transform.position = Vector3.right * (i - 1.5f) * 1.4f;
                    }
                    var rigs = wizard.GetComponentsInChildren<WearableRig>();
                    // Waits up to 30 real seconds for every rig to become ready or fail, then
                    // throws if there are no rigs or if any is unready or failed.
                    var deadline = Time.realtimeSinceStartup + 30f;
                    while (rigs.Any(r => !r.Ready && !r.Failed) && Time.realtimeSinceStartup < deadline) yield return null;
                    if (rigs.Length == 0 || rigs.Any(r => !r.Ready || r.Failed))
                        throw new InvalidOperationException("wearable cost rig " + bodies[i]);
                    foreach (var piece in companions.Append(item))
                    {
                        // Every piece must have a presentation sibling that holds a rig or a
                        // template: shoes are looked up under the left-shoe name, and other pieces
                        // under their slot name plus a suffix.
                        var sibling = wizard.Wardrobe.Presentation.Find(piece.slot == CastFields.Shoes
                            ? WearableIds.LeftShoe : piece.slot + "\u2011sibling");
                        if (sibling == null || sibling.GetComponentsInChildren<WearableRig>().Length +
                            sibling.GetComponentsInChildren<WearableTemplate>().Length == 0)
                            throw new InvalidOperationException("missing item sibling " + piece.id);
                    }
                    foreach (var r in rigs)
                    {
                        if (!normalMatch)
                        {
                            r.SetClock(false);
                            r.SetVisibilityCulling(false);
                            r.VelocityOverride = Vector3.forward * 8f;
                        }
                        // Bones, render vertices and contact counts accumulate over all wizards,
                        // not per wizard.
                        result.bones += r.Bones.Length;
                        result.renderVertices += r.Skins.Sum(s => s.sharedMesh.vertexCount);
                    }
                    result.contactShapes += wizard.Wardrobe.Surfaces.Contacts.Count;
                    var layers = wizard.GetComponentsInChildren<WearableLayerContacts>();
                    if (layers.Any(c => !c.Bound)) throw new InvalidOperationException("layer contact rig");
                    result.layerContacts += layers.Sum(c => c.ContactCount);
                }
                if (!normalMatch)
                {
                    camera.orthographicSize = 3f;
                    camera.transform.position = new Vector3(0, 2, 8);
                    camera.transform.LookAt(Vector3.up);
                }
                // During warmup the diagnostic wizards keep moving, and frame timings are captured
                // each frame, as they are during sampling.
                for (var i = 0; i < 120; i++)
                {
                    if (!normalMatch) Pose(wizards, camera, i);
                    FrameTimingManager.CaptureFrameTimings();
                    yield return null;
                }
                result.width = Screen.width;
                result.height = Screen.height;

                // Begin and End bracket the solver step into slot 0 with +=, so two solver runs in
                // one frame would add up; solverFrames counts each one so that the check after
                // sampling can reject that.
                void SimulationBegin()
                {
                    if (sampleIndex < 0) return;
                    simulationAllocated = GC.GetAllocatedBytesForCurrentThread();
                    simulationStart = Stopwatch.GetTimestamp();
                }
                void SimulationEnd()
                {
                    if (sampleIndex < 0) return;
                    times[0, sampleIndex] += Ms(simulationStart);
                    allocations[0, sampleIndex] += GC.GetAllocatedBytesForCurrentThread() - simulationAllocated;
                    result.solverFrames++;
                }
                void PublicationBegin()
                {
                    if (sampleIndex < 0) return;
                    publicationAllocated = GC.GetAllocatedBytesForCurrentThread();
                    publicationStart = Stopwatch.GetTimestamp();
                }
                void PublicationEnd()
                {
                    if (sampleIndex < 0) return;
                    times[1, sampleIndex] += Ms(publicationStart);
                    allocations[1, sampleIndex] += GC.GetAllocatedBytesForCurrentThread() - publicationAllocated;
                    result.publicationFrames++;
                }
                // Only slots 2 to 6 are searched, so a profiled name outside them, such as
                // production, is ignored.
                void CaptureHitch(string name, double ms, long bytes)
                {
                    if (sampleIndex < 0) return;
                    for (var i = 2; i < totalIndex; i++) if (names[i] == name)
                        { times[i, sampleIndex] += ms; allocations[i, sampleIndex] += bytes; return; }
                }

                MagicaManager.OnPreSimulation += SimulationBegin;
                MagicaManager.OnPostSimulation += SimulationEnd;
                // PublicationBegin is put before the existing delegate chain and PublicationEnd
                // after it, so the timed bracket encloses all the delayed work.
                MagicaManager.afterDelayedDelegate =
                    new MagicaManager.UpdateMethod(PublicationBegin) + MagicaManager.afterDelayedDelegate;
                MagicaManager.afterDelayedDelegate += PublicationEnd;
                Hitches.Profiled += CaptureHitch;
                // Tells the finally block that there are hooks to remove.
                simulationHookInstalled = true;
                // Only in normal mode is there a rig list, and it is used solely to count frames
                // in which every rig is ready, not failed and not culled.
                var gpuRigs = normalMatch ? wizards.SelectMany(w => w.GetComponentsInChildren<WearableRig>()).ToArray()
                    : Array.Empty<WearableRig>();
                try
                {
                    for (var sample = 0; sample < sampleFrames; sample++)
                    {
                        if (normalMatch && gpuRigs.All(r => r.Ready && !r.Failed && !r.Culled)) result.allSolversVisibleFrames++;
                        sampleIndex = sample;
                        var allocated = GC.GetAllocatedBytesForCurrentThread();
                        var stopwatch = Stopwatch.GetTimestamp();
                        // In diagnostic mode the posing runs inside a Hitches.Measure scope named
                        // presentationTransform, one of the CaptureHitch slots.
                        if (!normalMatch) using (Hitches.Measure("presentationTransform")) Pose(wizards, camera, sample + 120);
                        yield return null;
                        // Measured from before the yield to the resume, so this is one whole frame
                        // of wall time and of this thread's allocation.
                        times[fullCycleIndex, sample] = Ms(stopwatch);
                        allocations[fullCycleIndex, sample] = GC.GetAllocatedBytesForCurrentThread() - allocated;
                        // Summed after the frame, so the hook values recorded during it are
                        // included in production.
                        for (var i = 0; i < totalIndex; i++)
                        {
                            times[totalIndex, sample] += times[i, sample];
                            allocations[totalIndex, sample] += allocations[i, sample];
                        }
                        FrameTimingManager.CaptureFrameTimings();
                        lastGpu = ReadGpu(gpuTimings, gpuTimes, lastGpu);
                    }
                }
                finally
                {
                    // Removes the hooks whether sampling finished or threw, so later frames don't
                    // write into these arrays.
                    if (simulationHookInstalled)
                    {
                        MagicaManager.OnPreSimulation -= SimulationBegin;
                        MagicaManager.OnPostSimulation -= SimulationEnd;
                        MagicaManager.afterDelayedDelegate -= PublicationBegin;
                        MagicaManager.afterDelayedDelegate -= PublicationEnd;
                        Hitches.Profiled -= CaptureHitch;
                    }
                }
                // Closes sampling so that any callback still pending writes nothing.
                sampleIndex = -1;
                result.frames = sampleFrames;
                result.gpuFrames = gpuTimes.Count;
                if (gpuTimes.Count > 0)
                {
                    result.gpuMeanMs = gpuTimes.Average();
                    gpuTimes.Sort();
                    // The index for the 95th percentile: 240 samples give index 228; Math.Min
                    // keeps the index inside the list.
                    result.gpuP95Ms = gpuTimes[Math.Min(gpuTimes.Count - 1,
                        (int)(gpuTimes.Count * 0.95f))];
                }
                // Each sampled frame needs exactly one solver interval and one publication, e.g.
                // 240 of each for 240 samples.
                if (result.solverFrames != sampleFrames || result.publicationFrames != sampleFrames)
                    throw new InvalidOperationException("each sample must contain one solver interval and one host publication");
                for (var metricIndex = 0; metricIndex < names.Length; metricIndex++)
                {
                    // With 240 samples, p50 is sorted[120] and p95 is sorted[228]; with zero
                    // samples, Average throws on the empty array.
                    var sorted = Enumerable.Range(0, sampleFrames).Select(f => times[metricIndex, f])
                        .OrderBy(v => v).ToArray();
                    result.metrics.Add(new Metric { scope = names[metricIndex], meanMs = sorted.Average(),
                        p50Ms = sorted[sampleFrames / 2], p95Ms = sorted[(int)(sampleFrames * .95f)],
                        maxMs = sorted[sorted.Length - 1],
                        allocatedBytes = Enumerable.Range(0, sampleFrames).Sum(f => allocations[metricIndex, f]) });
                }
                // Set only after every check and all the statistics have passed, and WithinBudget
                // rejects a receipt without it.
                result.valid = true;
                File.WriteAllText(Path.Combine(output, "cost-" + item.id + ".json"),
                    JsonUtility.ToJson(result, true));
                // The header has one millisecond column per scope, then the production and
                // full-cycle allocation columns; times are written with the invariant culture so
                // decimal points stay fixed.
                var csv = new List<string> {
                    "sample," + string.Join(",", names.Select(n => n + "Ms")) +
                    ",productionAllocatedBytes,fullCycleAllocatedBytes" };
                for (var sample = 0; sample < sampleFrames; sample++)
                    csv.Add(sample + "," + string.Join(",", Enumerable.Range(0, names.Length)
                        .Select(i => times[i, sample].ToString("F4", CultureInfo.InvariantCulture))) + "," +
                        allocations[totalIndex, sample] + "," + allocations[fullCycleIndex, sample]);
                File.WriteAllLines(Path.Combine(output, "cost-" + item.id + "-frames.csv"), csv);
                UnityEngine.Debug.Log("cost " + item.id + " production " +
                    result.metrics[totalIndex].meanMs.ToString("F3") + "ms " +
                    result.metrics[totalIndex].allocatedBytes + "B");
            }
            finally
            {
                // Only wizards built by the probe are destroyed, even when measuring failed; live
                // wizards are left alone.
                if (!normalMatch)
                    foreach (var wizard in wizards)
                        if (wizard != null) UnityEngine.Object.Destroy(wizard.gameObject);
            }

            // probe solver teams must be released once the probe wizards are gone
            for (var sample = 0; sample < 5; sample++)
                yield return null;
            // In diagnostic mode, any solver team still counted after the five frames makes the
            // call throw.
            if (!normalMatch && MagicaManager.Team.TrueTeamCount != 0)
                throw new InvalidOperationException("wearable solver teams rebuild after warmup");
        }

        /// <summary>Evaluate a stored receipt against explicit held-frame-rate costs</summary>
        public static bool WithinBudget(string output, string item, double meanMs, double p95Ms)
        {
            // Single throws unless the receipt holds exactly one production metric.
            var result = JsonUtility.FromJson<Receipt>(File.ReadAllText(Path.Combine(output, "cost-" + item + ".json")));
            var total = result.metrics.Single(m => m.scope == "production");
            // Passes only if the receipt is valid, in normal mode every sampled frame had all rigs
            // visible, both times are within their limits, and the allocation summed over all
            // frames is zero.
            return result.valid && (!result.normalMatch || result.allSolversVisibleFrames == result.frames) &&
                total.meanMs <= meanMs && total.p95Ms <= p95Ms && total.allocatedBytes == 0;
        }

        /// <summary>
        /// Each call moves every wizard forward by a fixed step, sets the run pose at frame / 60,
        /// and turns the yaw by ±30° along a sine of frame / 40; the camera then follows the
        /// midpoint between the first and last wizard.
        /// </summary>
        static void Pose(WizardAppearance[] wizards, Camera camera, int frame)
        {
            foreach (var wizard in wizards)
            {
                wizard.PoseRunPreview(frame / 60f);
                wizard.transform.position += Vector3.forward * 0.13333334f;
                wizard.transform.rotation = Quaternion.Euler(0, Mathf.Sin(frame / 40f) * 30f, 0);
            }
            var center = (wizards[0].transform.position + wizards[wizards.Length - 1].transform.position) * .5f;
            camera.transform.position = center + new Vector3(0, 2, 8);
            camera.transform.LookAt(center + Vector3.up);
        }

        /// <summary>
        /// A sample is added only when a timing is returned, its GPU time is positive, and its
        /// frame start differs from the last one read, so the same frame is not counted twice; the
        /// returned timestamp goes into the next call.
        /// </summary>
        static ulong ReadGpu(FrameTiming[] timings, List<double> samples, ulong previous)
        {
            if (FrameTimingManager.GetLatestTimings(1, timings) > 0 &&
                timings[0].gpuFrameTime > 0 && timings[0].frameStartTimestamp != previous)
            {
                previous = timings[0].frameStartTimestamp;
                samples.Add(timings[0].gpuFrameTime);
            }
            return previous;
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, 5,000,000
        /// elapsed ticks give 500 ms.
        /// </summary>
        static double Ms(long start) => (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
    }

    /// <summary>The four bundled bodies a wearable's cost is measured on: grown, grown feminine, child and tall.</summary>
    public static class BodyProfile
    {
        /// <summary>
        /// Measure matches these values against catalog ids to pick each wizard's body.
        /// </summary>
        public static readonly string Male = StringTable.BodyGB(), Female = StringTable.BodyGF(),
            Tiny = StringTable.ChildBody(), Height = StringTable.BodyGVB();
    }

    /// <summary>Presentation names of pieces that come in pairs: the shoes stand as a left and a right sibling, measured by the left.</summary>
    public static class WearableIds
    {
        /// <summary>
        /// Measure looks up the shoe sibling under this name for any piece in the shoe slot.
        /// </summary>
        public const string LeftShoe = CastFields.Shoes + "\u2011left";
    }
}
