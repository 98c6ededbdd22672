/*
 * Measures the wall time between frames, keeps running counters, and turns each frame lasting at
 * least Threshold seconds into a log line and a Sample held in a 32-entry ring. A hidden
 * persistent Watcher calls Tick early in every Update. Tick times the interval since its last
 * call. Account updates the counters and captures a pending hitch. Report runs a few frames later,
 * fills in profiler peaks, stores the sample and logs it. Spans opened with Measure feed the
 * per-frame slowest-span and appearance totals, which Account copies into a hitch and then resets.
 * Begin, Since, Snapshot and EvidenceSince all read this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

namespace Torrinex
{
    // Logs and records every frame slower than the threshold.
    public static class Hitches
    {
        /// <summary>
        /// Seconds; a frame counts as a hitch when its interval is greater than or equal to this,
        /// and it also sets the Over400 tally.
        /// </summary>
        public const float Threshold = 0.4f;

        /// <summary>
        /// One entry per Counters row, in the same order, so Peak(i) and Peaks index both arrays
        /// alike. It stays null in batch mode, and rows whose recorder was not found keep a
        /// default, invalid recorder.
        /// </summary>
        static ProfilerRecorder[] recorders;

        /// <summary>
        /// Frame count at which Tick logs the recorder peaks once as a baseline.
        /// </summary>
        const int SampleAfterFrames = 600;

        // Profiler recorders close their account a few frames after the frame they measure.
        const int ReportAfterFrames = 4;

        /// <summary>
        /// Log text for the hitch awaiting Report, with a {0} placeholder for the peaks; null when
        /// nothing is pending.
        /// </summary>
        static string pendingLine;

        public const int SampleCapacity = 32;

        /// <summary>
        /// Ring state: sampleNext is the slot the next sample overwrites, and sampleCount grows to
        /// SampleCapacity and then stays there.
        /// </summary>
        static int sampleNext, sampleCount;
        static Sample pendingSample;
        /// <summary>
        /// This field, slowestMs and slowest build up over one frame from Span.Dispose, and Account
        /// clears them after each frame.
        /// </summary>
        static AppearanceCosts appearanceCosts;
        static double slowestMs;
        /// <summary>
        /// Gen-0 collection count at the previous Account, so the difference gives the collections
        /// during one frame.
        /// </summary>
        static int gc0;
        static long lastFrame;
        /// <summary>
        /// Longest frame in seconds since the last Begin. Since reports it as worstMs.
        /// </summary>
        static double worst;
        /// <summary>
        /// When set, Span also measures thread allocations and passes name, milliseconds and
        /// allocated bytes here.
        /// </summary>
        internal static Action<string, double, long> Profiled;

        static readonly (string name, string recorder)[] Counters =
        {
            ("CPU", "CPU Main Thread Frame Time"),
            ("MAIN", "Main Thread Player Loop"),
            ("RENDER", "Gfx.WaitForPresentOnGfxThread"),
            ("GPU", "Device Frame Time (ms)"),
            ("SPIN", "WaitForTargetFPS"),
            ("PRESENT", "PresentFrame.Present"),
        };

        /// <summary>
        /// Frames left until Report runs; -1 means no report is scheduled.
        /// </summary>
        static int pendingIn = -1;
        static readonly Sample[] samples = new Sample[SampleCapacity];
        static string slowest = "";

        /// <summary>
        /// Empties the ring and drops any pending hitch, so a hitch captured just before this call
        /// is never stored or logged.
        /// </summary>
        public static void ClearSamples()
        {
            Array.Clear(samples, 0, samples.Length);
            sampleNext = sampleCount = 0;
            pendingIn = -1;
            pendingLine = null;
        }

        static void AddSample(Sample sample)
        {
            // Overwrites the oldest slot once the ring is full.
            samples[sampleNext] = sample;
            sampleNext = (sampleNext + 1) % SampleCapacity;
            sampleCount = Math.Min(sampleCount + 1, SampleCapacity);
        }

        // The most recent hitches, oldest first.
        public static Sample[] Snapshot()
        {
            // Adding SampleCapacity keeps the index non-negative. With sampleNext=5 and a full
            // ring, i=0 reads slot (5-32+0+32)%32 = 5, the oldest entry.
            var all = new Sample[sampleCount];
            for (var i = 0; i < all.Length; i++)
                all[i] = samples[(sampleNext - sampleCount + i + SampleCapacity) % SampleCapacity];
            return all;
        }

        // The slowest few hitches recorded after a mark.
        public static Dictionary<string, object>[] EvidenceSince(Mark mark)
        {
            var since = new List<Sample>(SampleCapacity);
            for (var i = 0; i < sampleCount; i++)
            {
                var sample = samples[(sampleNext - sampleCount + i + SampleCapacity) % SampleCapacity];
                // Only hitches from frames after the mark's frame count qualify.
                if (sample.frame > mark.frames) since.Add(sample);
            }
            // Sorts by wall time, descending, so the first four are the slowest.
            since.Sort(static (a, b) => b.wallMs.CompareTo(a.wallMs));
            var worst = new Dictionary<string, object>[Math.Min(4, since.Count)];
            for (var i = 0; i < worst.Length; i++)
            {
                var s = since[i];
                // Keys are the Sample field names. Recorder fields stay -1 where a recorder was
                // unavailable, and a null ownCall becomes an empty string.
                worst[i] = new Dictionary<string, object>
                {
                    [nameof(s.utcTicks)] = s.utcTicks, [nameof(s.wallMs)] = Math.Round(s.wallMs, 1),
                    [nameof(s.cpuMs)] = s.cpuMs, [nameof(s.mainMs)] = s.mainMs, [nameof(s.renderMs)] = s.renderMs,
                    [nameof(s.gpuMs)] = s.gpuMs, [nameof(s.presentWaitMs)] = s.presentWaitMs,
                    [nameof(s.gfxPresentWaitMs)] = s.gfxPresentWaitMs,
                    [nameof(s.gcCollections)] = s.gcCollections, [nameof(s.focused)] = s.focused,
                    [nameof(s.ownCall)] = s.ownCall ?? "", [nameof(s.ownCallMs)] = s.ownCallMs,
                };
            }
            return worst;
        }

        public static int Logged { get; private set; }
        public static long Frames { get; private set; }
        public static double Seconds { get; private set; }
        public static int Over100 { get; private set; }
        public static int Over400 { get; private set; }

        /// <summary>
        /// Resets the shared worst-frame value, so only one measured period can track it at a time.
        /// </summary>
        public static Mark Begin()
        {
            worst = 0;
            return new Mark(Frames, Seconds, Over100, Over400);
        }

        /// <summary>
        /// Every count is a difference from the mark. worstMs is the exception: it is the maximum
        /// since the latest Begin, converted to milliseconds.
        /// </summary>
        public static Summary Since(Mark m) => new Summary
        {
            frames = Frames - m.frames, seconds = Seconds - m.seconds,
            over100 = Over100 - m.over100, over400 = Over400 - m.over400,
            worstMs = worst * 1000,
        };

        // Named pieces of the work inside a frame, for attributing what the watcher measures.
        public static Span Measure(string name) => new Span(name);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start()
        {
            // Hidden and kept across scene loads, so the per-frame Tick keeps running for the
            // whole session.
            var host = new GameObject("Hitches") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Watcher>();
            gc0 = GC.CollectionCount(0);
            lastFrame = Stopwatch.GetTimestamp();
            // In batch mode no recorders are created. Peak then returns -1, Peaks reports them
            // unavailable, and Account records no hitches.
            if (Application.isBatchMode) return;

            recorders = new ProfilerRecorder[Counters.Length];
            var related = new List<string>();
            var byName = new Dictionary<string, ProfilerRecorderHandle>();
            var available = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(available);
            foreach (var handle in available)
            {
                var name = ProfilerRecorderHandle.GetDescription(handle).Name;
                byName[name] = handle;
                // Only collected for the diagnostic log line, to show which present or wait
                // markers exist on this platform.
                if (name.Contains("Present") || name.Contains("Wait")) related.Add(name);
            }
            for (var i = 0; i < Counters.Length; i++)
            {
                // Counters whose name is not offered here are left invalid, and Peaks shows them
                // as n/a.
                if (byName.TryGetValue(Counters[i].recorder, out var handle))
                    recorders[i] = new ProfilerRecorder(handle, 8,
                        ProfilerRecorderOptions.Default | ProfilerRecorderOptions.StartImmediately);
            }
            Application.quitting += () =>
            {
                foreach (var recorder in recorders) recorder.Dispose();
            };
            var states = new List<string>();
            for (var i = 0; i < Counters.Length; i++)
                states.Add(Counters[i].name + "=" + (recorders[i].Valid ? "ok" : "missing"));
            UnityEngine.Debug.Log("Hitches: recorders " + string.Join(" ", states) + " related: " + string.Join(", ", related));
        }

        static void Tick()
        {
            var now = Stopwatch.GetTimestamp();
            // The very first interval is measured from the timestamp taken in Start.
            var seconds = (double)(now - lastFrame) / Stopwatch.Frequency;
            lastFrame = now;
            Account(seconds);
            // The check happens after Account, so a hitch set to 4 on frame N counts down 3, 2, 1,
            // 0 and is reported on frame N+4.
            if (pendingIn >= 0 && pendingIn-- == 0) Report();
            if (Frames == SampleAfterFrames && recorders != null)
                UnityEngine.Debug.Log("Hitches: after " + SampleAfterFrames + " frames " + Peaks());
        }

        static void Account(double seconds)
        {
            // Read before Frames is incremented; the difference from gc0 counts gen-0 collections
            // since the previous frame.
            var collections = GC.CollectionCount(0);
            Frames++;
            Seconds += seconds;
            // Over100 is strictly greater than 0.1 s, while Over400 uses greater than or equal to
            // Threshold.
            if (seconds > 0.1) Over100++;
            if (seconds >= Threshold) Over400++;
            if (seconds > worst) worst = seconds;
            if (seconds >= Threshold && !Application.isBatchMode)
            {
                // A hitch still waiting from an earlier frame is flushed first, so a new hitch
                // does not overwrite it.
                if (pendingIn >= 0) Report();
                // slowest and the appearance totals here come from spans closed since the previous
                // Tick.
                pendingLine = "Hitches: " + seconds.ToString("0.000") + " s frame at " + DateTime.Now.ToString("HH:mm:ss.fff")
                    + " focused=" + Application.isFocused + " gc0=" + (collections - gc0)
                    + " slowest=" + slowest + " " + slowestMs.ToString("0.00") + " ms {0} " + appearanceCosts;
                pendingIn = ReportAfterFrames;
                pendingSample = new Sample
                {
                    frame = Frames,
                    utcTicks = DateTime.UtcNow.Ticks,
                    wallMs = seconds * 1000,
                    focused = Application.isFocused,
                    gcCollections = collections - gc0,
                    ownCall = CallName(slowest),
                    ownCallMs = slowestMs,
                    appearance = appearanceCosts,
                    matchId = GameAnalytics.SharedMatchId,
                };
            }
            // Per-frame accumulators reset so the next frame starts empty.
            gc0 = collections;
            slowestMs = 0;
            slowest = "";
            appearanceCosts = default;
        }

        static void Report()
        {
            pendingIn = -1;
            if (pendingLine == null) return;
            // Peaks are read now, after the recorders have had a few frames to hold the hitch
            // frame's values.
            pendingSample.cpuMs = Peak(0);
            pendingSample.mainMs = Peak(1);
            pendingSample.renderMs = Peak(2);
            pendingSample.gpuMs = Peak(3);
            pendingSample.presentWaitMs = Peak(4);
            pendingSample.gfxPresentWaitMs = Peak(5);
            AddSample(pendingSample);
            // Fills the {0} placeholder with the current recorder peaks.
            UnityEngine.Debug.Log(string.Format(pendingLine, Peaks()));
            pendingLine = null;
            Logged++;
        }

        static double Peak(int index)
        {
            if (recorders == null || index >= recorders.Length || !recorders[index].Valid || recorders[index].Count == 0)
                return -1;
            var recorder = recorders[index];
            // Takes the largest of the up to 8 retained samples and divides by 1e6, so a raw
            // 12,500,000 becomes 12.5.
            long max = 0;
            for (var i = 0; i < recorder.Count; i++)
                max = Math.Max(max, recorder.GetSample(i).Value);
            return max / 1e6;
        }

        // A span name that is safe to send along with a sample.
        static string CallName(string name)
        {
            // Scene and load spans collapse to their prefix.
            if (name.StartsWith("Scene.", StringComparison.Ordinal)) return "Scene.";
            if (name.StartsWith("Load.", StringComparison.Ordinal)) return "Load.";
            // Longer names, and any character other than ASCII letters, digits, space, underscore
            // or hyphen, give "other"; "Enemy.Think" is "other" because of the dot. An empty name
            // is returned unchanged.
            if (name.Length > 64) return "other";
            foreach (var c in name)
            {
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') continue;
                if (c == ' ' || c == '_' || c == '-') continue;
                return "other";
            }
            return name;
        }

        static string Peaks()
        {
            // Returns a single text even when only some recorders exist; each invalid one shows as
            // n/a.
            if (recorders == null) return "recorders unavailable";
            var parts = new List<string>();
            var any = false;
            for (var i = 0; i < recorders.Length; i++)
            {
                var recorder = recorders[i];
                if (!recorder.Valid)
                {
                    parts.Add(Counters[i].name + "=n/a");
                }
                else
                {
                    long max = 0;
                    for (var j = 0; j < recorder.Count; j++)
                        max = Math.Max(max, recorder.GetSample(j).Value);
                    // Same maximum-over-samples rule as Peak, shown with three decimals, such as
                    // CPU=16.667ms.
                    parts.Add(Counters[i].name + "=" + (max / 1e6).ToString("0.000") + "ms");
                    any = true;
                }
            }
            if (!any) return "recorders unavailable";
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Meant for a using block: construction takes the timestamp, and Dispose charges the
        /// elapsed time to the current frame's totals.
        /// </summary>
        public readonly struct Span : IDisposable
        {
            readonly string name;
            readonly long start, allocated;
            readonly bool profiling;
            public Span(string name)
            {
                this.name = name;
                // Decided once at construction, so a hook set while the span is open does not get
                // this span.
                profiling = Profiled != null;
                allocated = profiling ? GC.GetAllocatedBytesForCurrentThread() : 0;
                start = Stopwatch.GetTimestamp();
            }
            public void Dispose()
            {
                var ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                appearanceCosts.Add(name, ms);
                // Keeps only the single longest span of the frame.
                if (ms > slowestMs) { slowestMs = ms; slowest = name; }
                if (profiling) Profiled?.Invoke(name, ms, GC.GetAllocatedBytesForCurrentThread() - allocated);
            }
        }

        // Where the appearances' own work went this frame.
        [Serializable]
        public struct AppearanceCosts
        {
            public int rebuilds, verifications, reads, parses;
            public double rebuildMs, verificationMs, readMs, parseMs;
            public void Add(string name, double ms)
            {
                // Only these four span names are counted; all others are ignored.
                if (name == "OddmentEquipment.Refresh") { rebuilds++; rebuildMs += ms; }
                else if (name == CoreText.Kks) { verifications++; verificationMs += ms; }
                else if (name == CoreText.Kkt) { reads++; readMs += ms; }
                else if (name == CoreText.Kku) { parses++; parseMs += ms; }
            }
            /// <summary>
            /// Invariant culture keeps the decimal point fixed whatever the locale.
            /// </summary>
            public override string ToString() => FormattableString.Invariant(
                $"rebuilds={rebuilds} {rebuildMs:0.000}ms verifications={verifications} {verificationMs:0.000}ms reads={reads} {readMs:0.000}ms parses={parses} {parseMs:0.000}ms");
        }

        // Frames per second over the span since the previous reading.
        public struct FrameRateWindow
        {
            long frames; double seconds;
            public FrameRateWindow(long frames, double seconds)
            {
                this.frames = frames;
                this.seconds = seconds;
            }
            /// <summary>
            /// The baseline moves to the new reading even when the result is NaN. For example, 120
            /// frames over 2.0 s returns 60.
            /// </summary>
            public float Sample(long currentFrames, double currentSeconds)
            {
                var frameCount = currentFrames - frames;
                var elapsed = currentSeconds - seconds;
                frames = currentFrames;
                seconds = currentSeconds;
                // NaN when no frames passed or elapsed time is zero, negative, NaN or infinite.
                if (frameCount <= 0 || !(elapsed > 0) || !double.IsFinite(elapsed)) return float.NaN;
                return (float)(frameCount / elapsed);
            }
        }

        public readonly struct Mark
        {
            public readonly long frames;
            public readonly double seconds;
            public readonly int over100, over400;
            public Mark(long f, double s, int a, int b) { frames = f; seconds = s; over100 = a; over400 = b; }
        }

        public sealed class Summary
        {
            public long frames;
            public double seconds, worstMs;
            public int over100, over400;
            /// <summary>
            /// Zero rather than a division by zero for an empty period.
            /// </summary>
            public double AverageFps => seconds > 0 ? frames / seconds : 0;
        }

        /// <summary>
        /// Runs before default-order scripts, so Tick sees the frame start.
        /// </summary>
        [DefaultExecutionOrder(-1000)]
        sealed class Watcher : MonoBehaviour
        {
            void Update() => Tick();
        }

        [Serializable]
        public struct Sample
        {
            public long frame;
            public long utcTicks;
            public double wallMs;
            public double cpuMs;
            public double mainMs;
            public double renderMs;
            public double gpuMs;
            public double presentWaitMs;
            public double gfxPresentWaitMs;
            public double ownCallMs;
            public int gcCollections;
            public bool focused;
            public string ownCall;
            public string matchId;
            /// <summary>
            /// Excluded from Unity serialization; the totals are still kept in memory.
            /// </summary>
            [NonSerialized]
            public AppearanceCosts appearance;
        }
    }

    // The spans a frame's report counts as appearance work: the wardrobe's rebuild of a look, and the
    // protected Syrinor model's verification, read and parse.
    public static class HitchReport
    {
        public const string MeasureRebuild = "wear-income";
        public const string MeasureVerification = CoreText.Kks;
        public const string MeasureRead = CoreText.Kkt;
        public const string MeasureParse = CoreText.Kku;
    }

    // Span names measured outside the wardrobe.
    public static class Hitch
    {
        public const string Rumble = "Rumble";
    }
}
