/*
 * Times how long a packaged hat mesh takes to parse, build, animate and load from protected
 * storage, writes those costs to a JSON report and checks them against fixed limits. Measure runs
 * its steps in order, and the local Phase helper records each step's cost. Every hat is built
 * under one temporary root, which is destroyed at the end. Failures turns a finished report into
 * the list of limits it breaks, and accepted is true only when that list is empty. The probe class
 * calls Measure first, then records frame and profiler data while zero, one, six and again zero
 * hats are shown.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Profiling;

namespace Torrinex
{
    /// <summary>
    /// Measures parse, build, motion and protected-load costs of the native hat
    /// and checks them against the production budgets.
    /// </summary>
    public static class NativeHatPerformance
    {
        /// <summary>
        /// One timed step: wall time in milliseconds, bytes allocated on the calling thread (-1
        /// when allocation counting is unavailable) and generation-0 collections during the step.
        /// </summary>
        [Serializable] public sealed class Cost { public string phase; public double ms; public long allocatedBytes; public int collections; }
        [Serializable] public sealed class Report
        {
            public string unity, platform, cpu, gpu;
            public string policy = caa.eei.CEa();
            public string scope = caa.eei.CEB();
            public string meshHash;
            public bool accepted;
            public string[] failures;
            /// <summary>
            /// samples and instances must stay at 600 and 6, because Failures rejects a report
            /// where either differs.
            /// </summary>
            public int samples = 600, instances = 6, keyframes, bytes, vertices, triangles, renderers, materials;
            public long textureBytes;
            public int movingPivots;
            public long meshMemoryBytes;
            public Cost[] costs;
            public double protectedColdMs, protectedWarmP95Ms, motionOneP95Ms, motionSixP95Ms;
            public long motionOneAllocated, motionSixAllocated;
            public bool allocationAvailable;
        }
        public static Report Measure(string package, string output)
        {
            // Both paths are required, and output must not exist yet; otherwise it throws before
            // anything is created.
            if (string.IsNullOrEmpty(package) || string.IsNullOrEmpty(output) || Directory.Exists(output))
                throw new Exception(caa.eei.Brp());
            Directory.CreateDirectory(output);
            var report = new Report { unity=Application.unityVersion, platform=Application.platform.ToString(), cpu=SystemInfo.processorType, gpu=SystemInfo.graphicsDeviceName };
            var costs = new List<Cost>();
            var hats = new List<GameObject>();
            byte[] bytes = File.ReadAllBytes(Path.Combine(package, caa.eei.ari()));
            report.bytes = bytes.Length; report.meshHash = ContentCache.Hash(bytes);
            // Checks that the thread allocation counter works: allocating an 8192-byte array must
            // raise it. If it does not, every allocation figure is reported as -1 and the
            // zero-allocation check in Failures is skipped.
            long before = GC.GetAllocatedBytesForCurrentThread();
            GC.KeepAlive(new byte[8192]);
            report.allocationAvailable = GC.GetAllocatedBytesForCurrentThread() > before;
            SyrinorMeshData data = null;
            var root = new GameObject(caa.eei.BrQ());
            // Measures wall time with Stopwatch ticks and takes the allocation and collection
            // deltas around the action.
            void Phase(string phase,Action action)
            {
                long allocated=GC.GetAllocatedBytesForCurrentThread(); long time=Stopwatch.GetTimestamp(); int collections=GC.CollectionCount(0);
                action(); costs.Add(new Cost { phase=phase,ms=(Stopwatch.GetTimestamp()-time)*1000d/Stopwatch.Frequency,allocatedBytes=report.allocationAvailable ? GC.GetAllocatedBytesForCurrentThread()-allocated : -1,collections=GC.CollectionCount(0)-collections });
            }
            (double ms,long allocated) MotionP95(int count)
            {
                // Gathers the keyframe and art-study motions on the first count hats, so count 6
                // samples every plain-built hat.
                var key = hats.Take(count).SelectMany(h=>h.GetComponentsInChildren<SyrinorKeyframeMotion>()).ToArray();
                var study = hats.Take(count).SelectMany(h=>h.GetComponentsInChildren<ArtStudyMotion>()).ToArray();
                void Sample(float t)
                {
                    foreach(var m in key) m.Sample(t);
                    foreach(var m in study) m.Sample(t);
                }
                // 120 untimed samples at 60 steps per second warm the motions up before measuring.
                for (int i=0;i<120;i++) Sample(i/60f);
                var samples=new double[600]; long allocated=0;
                // Each of the 600 samples is timed alone, and its allocations are summed over all
                // of them.
                for (int i=0;i<samples.Length;i++)
                {
                    long a=GC.GetAllocatedBytesForCurrentThread(); long t=Stopwatch.GetTimestamp();
                    Sample(i/60f); samples[i]=(Stopwatch.GetTimestamp()-t)*1000d/Stopwatch.Frequency;
                    allocated+=GC.GetAllocatedBytesForCurrentThread()-a;
                }
                // After sorting, index (int)(600*0.95) = 570 gives the 95th-percentile time.
                Array.Sort(samples); return (samples[(int)(samples.Length*.95)],report.allocationAvailable ? allocated : -1L);
            }
            try
            {
            var item = new Oddment { id = caa.eei.Brq(), slot = caa.eei.aDW(), recipe = caa.eei.arR(), castAsset = caa.eei.BrR() };
            // Exact native-mesh parse/decode.
            for (int i = 0; i < 4; i++) Phase(caa.eei.Brr() + i, () => data = SyrinorAsset.Parse(System.Text.Encoding.UTF8.GetString(bytes)));
            // Counts come from the last of the four parses, since each parse overwrites data.
            report.keyframes = data.components.Sum(c=>c.motion?.keyframes?.keys?.Length ?? 0);
            report.textureBytes = Directory.GetFiles(package, caa.eei.BrS()).Sum(f=>new FileInfo(f).Length);
            // positions holds three floats per vertex and triangles holds three indices per
            // triangle, so 300 floats count as 100 vertices.
            report.vertices = data.Parts.Sum(p=>p.positions.Length/3); report.triangles = data.Parts.Sum(p=>p.triangles.Length/3);
            // Six plain builds from the package directory, each timed as its own phase and kept in
            // hats for the motion runs.
            for (int i = 0; i < 6; i++) Phase(caa.eei.Brs() + i, () =>
                hats.Add(SyrinorAsset.BuildFromDirectory(item, root.transform, package, false)));
            // Renderer, material, mesh-memory and pivot counts come from the first hat only, and
            // materials shared between renderers are counted once.
            var hat = hats[0];
            report.renderers = hat.GetComponentsInChildren<Renderer>(true).Length;
            report.materials = hat.GetComponentsInChildren<Renderer>(true).SelectMany(r=>r.sharedMaterials).Distinct().Count();
            report.meshMemoryBytes = hat.GetComponentsInChildren<MeshFilter>().Sum(m=>Profiler.GetRuntimeMemorySizeLong(m.sharedMesh));
            report.movingPivots = hat.GetComponentsInChildren<SyrinorKeyframeMotion>().Length + hat.GetComponentsInChildren<ArtStudyMotion>().Length;
            (report.motionOneP95Ms, report.motionOneAllocated)=MotionP95(1);
            (report.motionSixP95Ms, report.motionSixAllocated)=MotionP95(6);
            // Copies the mesh file and every file whose name starts with the caa.eei.Brt() prefix
            // into protected storage under output, keyed by the item's castAsset.
            string protectedDir = Path.Combine(output, caa.eei.BrT());
            foreach (var file in Directory.GetFiles(package)) { string name=Path.GetFileName(file);
                if (name==caa.eei.ari()||name.StartsWith(caa.eei.Brt())) ProtectedContent.Write(protectedDir,item.castAsset,name,File.ReadAllBytes(file)); }
            // Six builds from protected storage with the flag set to true. They run after both
            // motion runs, so they are not part of those timings.
            for (int i = 0; i < 6; i++) Phase(caa.eei.BrU() + i, () =>
            {
                var h = SyrinorAsset.BuildFromDirectory(item, root.transform, protectedDir, true);
                hats.Add(h);
            });
            report.costs = costs.ToArray();
            // The cold figure is the phase named caa.eei.CEb(); First throws if no phase has that
            // name.
            report.protectedColdMs = costs.First(c=>c.phase == caa.eei.CEb()).ms;
            // The other protected phases are sorted by time, and the largest of them is stored as
            // the warm figure.
            var bulkPhases = costs.Where(c=>c.phase.StartsWith(caa.eei.BrU()) && c.phase != caa.eei.CEb()).OrderBy(c=>c.ms).Select(c=>c.ms).ToArray();
            report.protectedWarmP95Ms = bulkPhases.Last();
            report.failures=Failures(report);
            report.accepted=report.failures.Length==0;
            File.WriteAllText(Path.Combine(output,caa.eei.Bru()),JsonUtility.ToJson(report,true));
            }
            finally
            {
                // Destroying root also removes every hat built under it. DestroyImmediate is used
                // outside play mode, where Destroy cannot be called.
                if(root) { if(Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root); }
            }
            return report;
        }
        public static string[] Failures(Report r)
        {
            var failures=new List<string>();
            // A value fails when it is NaN, infinite, negative or above its maximum.
            void Limit(string name, double value,double maximum)
            {
                if(double.IsNaN(value)||double.IsInfinity(value)||value<0||value>maximum) failures.Add(name);
            }
            // 8388608 bytes is 8 MiB and 16777216 is 16 MiB.
            Limit(caa.eei.BrV(),r.bytes,8388608); Limit(caa.eei.Brv(),r.vertices,60000);
            Limit(caa.eei.BrW(),r.triangles,30000); Limit(caa.eei.Brw(),r.renderers,24);
            Limit(caa.eei.BrX(),r.movingPivots,12); Limit(caa.eei.agr(),r.keyframes,512);
            Limit(caa.eei.Brx(),r.textureBytes,16777216);
            // Only the six-hat motion time has a limit; the one-hat figure is recorded but not
            // checked.
            Limit(caa.eei.BrY(),r.motionSixP95Ms,1.5); Limit(caa.eei.Bry(),r.protectedWarmP95Ms,50);
            Limit(caa.eei.BrZ(),r.protectedColdMs,250);
            if (r.samples!=600 || r.instances!=6) failures.Add(caa.eei.Brz());
            // Sampling six hats must allocate nothing, and this is checked only when allocation
            // counting works.
            if (r.allocationAvailable && r.motionSixAllocated!=0) failures.Add(caa.eei.BSA());
            return failures.ToArray();
        }
    }

    public static class NativeHatPerformanceProbe
    {
        [Serializable] public sealed class Phase { public string name; public int hats,frames,gpuSamples; public double wallP50Ms,wallP95Ms,gpuP50Ms,gpuP95Ms; public Counter[] counters; }
        [Serializable] public sealed class Counter { public string name,unit; public double mean,p95; }
        [Serializable] public sealed class Result { public string scope = caa.eei.CEC(); public string platform,clientVersion,meshHash,gpu; public bool technicalAccepted; public int width,height; public Phase[] phases; }
        /// <summary>
        /// Nearest-rank percentile over a sorted copy, so the input order is left unchanged. For
        /// 240 values and p 0.95 it picks index ceil(228)-1 = 227, and an empty array gives -1.
        /// </summary>
        static double A(double[] a,double p){if(a.Length==0)return -1;var b=(double[])a.Clone();Array.Sort(b);return b[Mathf.Min(b.Length-1,(int)Math.Ceiling(b.Length*p)-1)];}
        /// <summary>
        /// Coroutine stepped by Unity one frame at a time. It throws unless the delivery probe was
        /// requested and the player is not in batch mode.
        /// </summary>
        public static IEnumerator Run()
        {
            if (!CollectionDeliveryProbe.Requested||Application.isBatchMode) throw new Exception(caa.eei.CEc());
            // Package and output paths both come from environment variables.
            string package=System.Environment.GetEnvironmentVariable(caa.eei.byc()),output=System.Environment.GetEnvironmentVariable(caa.eei.bLA());
            var root=new GameObject(caa.eei.CED()); var plain=new Material(Resources.Load<Shader>(caa.eei.BBy())); plain.SetColor(caa.eei.a(),WizardPalette.Indigo); var wizards=new List<GameObject>(); var phases=new List<Phase>();
            var recorded=new List<(string,string,ProfilerRecorder)>();
            // Saved so that the finally block can restore vSync and the frame-rate cap.
            int vsync=QualitySettings.vSyncCount; int target=Application.targetFrameRate;
            try
            {
                Directory.CreateDirectory(output);
                // The offline measurement runs first into a subdirectory, and Measure throws if
                // that subdirectory already exists.
                var report=NativeHatPerformance.Measure(package,Path.Combine(output,caa.eei.BhM()));
                yield return null;
                // Turns vSync off and removes the frame cap, so frame times follow rendering cost
                // rather than the display rate.
                QualitySettings.vSyncCount=0; Application.targetFrameRate=-1;
                var camera=new GameObject(caa.eei.CEd()).AddComponent<Camera>(); camera.transform.SetParent(root.transform); camera.transform.position=new Vector3(0,2.6f,8); camera.transform.LookAt(new Vector3(0,1.55f,0));
                camera.clearFlags=CameraClearFlags.SolidColor; camera.backgroundColor=new Color(.08f,.1f,.13f); camera.orthographic=true; camera.orthographicSize=3; camera.depth=10;
                var key=new GameObject(caa.eei.CEE()).AddComponent<Light>(); key.transform.SetParent(root.transform); key.type=LightType.Directional; key.intensity=1.3f; key.transform.rotation=Quaternion.Euler(45,-25,0);
                for(int i=0;i<6;i++)
                {
                    // Figures sit 1.5 units apart, centred on zero: i = 0 gives x = -3.75 and i =
                    // 5 gives 3.75. Both preset lists use the single plain material.
                    var wizard=new GameObject(caa.eei.CEe()+i); wizard.transform.SetParent(root.transform); wizard.transform.position=new Vector3((i-2.5f)*1.5f,0,0); var w=wizard.AddComponent<WizardAppearance>(); w.enabled=false; w.trimPresets=w.clothPresets=new[]{plain}; w.Build(null); w.Wardrobe.SetPresentationKey(key); w.PoseShowcase(0);
                    // Removes the head's existing children. Destroy takes effect at the end of the
                    // frame, so they are gone before the first measured frame.
                    var head=w.Wardrobe.Presentation.Find(caa.eei.Bbc()); foreach(Transform old in head.Cast<Transform>().ToArray()) UnityEngine.Object.Destroy(old.gameObject);
                    wizards.Add(SyrinorAsset.BuildFromDirectory(new Oddment{id=caa.eei.Brq(),slot=caa.eei.aDW(),recipe=caa.eei.arR(),castAsset=caa.eei.BrR()},head,package,false));
                }
                yield return null;
                // Starts a recorder with capacity one for each available counter whose name is in
                // the six-name list. A name the platform does not offer simply gets no recorder.
                var available=new List<ProfilerRecorderHandle>(); ProfilerRecorderHandle.GetAvailable(available);
                foreach(var handle in available)
                {
                    var description=ProfilerRecorderHandle.GetDescription(handle);
                    if(new[]{caa.eei.bAB(),caa.eei.bAb(),caa.eei.bAe(),caa.eei.bAF(),caa.eei.bAf(),caa.eei.bAd()}.Contains(description.Name))
                        recorded.Add((description.Name,description.UnitType.ToString(),new ProfilerRecorder(handle,1,ProfilerRecorderOptions.Default|ProfilerRecorderOptions.StartImmediately)));
                }
                // Empty, one and all six hats, then empty again; each run is an independent phase.
                foreach(var used in new[]{0,1,6,0})
                {
                    // Shows the first used figures and hides the rest, then waits 60 frames before
                    // measuring.
                    for(int i=0;i<wizards.Count;i++) wizards[i].SetActive(i<used);
                    for(int i=0;i<60;i++) yield return null;
                    var wall=new double[240]; var gpu=new System.Collections.Generic.List<double>();
                    var counters=recorded.Select(_=>new double[240]).ToArray();
                    var timings=new FrameTiming[1];
                    for(int i=0;i<240;i++)
                    {
                        // Wall time is the unscaled length of the previous frame, in milliseconds.
                        wall[i]=Time.unscaledDeltaTime*1000;
                        FrameTimingManager.CaptureFrameTimings();
                        // A GPU time is kept only when one is returned and it is positive. So
                        // gpuSamples can be below 240, and the GPU percentiles are -1 when no time
                        // arrived.
                        if(FrameTimingManager.GetLatestTimings(1,timings)>0 && timings[0].gpuFrameTime>0) gpu.Add(timings[0].gpuFrameTime);
                        // -1 marks a frame where the recorder was not valid, and these values go
                        // into the mean and p95 as they are.
                        for(int c=0;c<recorded.Count;c++) counters[c][i]=recorded[c].Item3.Valid ? recorded[c].Item3.LastValue : -1;
                        yield return null;
                    }
                    // The first zero-hat phase is named caa.eei.CEg() and the later one
                    // caa.eei.CEG(); the one-hat and six-hat phases each have their own name.
                    var phase=new Phase{name=used==0?phases.Count==0?caa.eei.CEg():caa.eei.CEG():used==1?caa.eei.CEf():caa.eei.CEF(),hats=used,frames=240,wallP50Ms=A(wall,.5),wallP95Ms=A(wall,.95),gpuP50Ms=A(gpu.ToArray(),.5),gpuP95Ms=A(gpu.ToArray(),.95),gpuSamples=gpu.Count,
                        counters=recorded.Select((r,c)=>new Counter{name=r.Item1,unit=r.Item2,mean=counters[c].Average(),p95=A(counters[c],.95)}).ToArray()};
                    phases.Add(phase);
                    // One PNG per phase.
                    yield return new WaitForEndOfFrame();
                    // The screenshot is taken after WaitForEndOfFrame, so the frame is fully
                    // rendered, and the texture is destroyed once encoded.
                    var shot=ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(output,phase.name+caa.eei.BCJ()),shot.EncodeToPNG());
                    UnityEngine.Object.Destroy(shot);
                }
                // technicalAccepted copies the verdict of the offline report.
                File.WriteAllText(Path.Combine(output,caa.eei.CEH()),JsonUtility.ToJson(new Result{platform=Application.platform.ToString(),clientVersion=Application.version,meshHash=report.meshHash,gpu=SystemInfo.graphicsDeviceName,technicalAccepted=report.accepted,width=Screen.width,height=Screen.height,phases=phases.ToArray()},true));
                UnityEngine.Debug.Log(caa.eei.CEh());
            }
            finally
            {
                // Disposes the recorders and restores the display settings even when a step
                // throws. Destroying root removes the camera, the light, the figures and the hats.
                foreach(var r in recorded) r.Item3.Dispose();
                QualitySettings.vSyncCount=vsync; Application.targetFrameRate=target; UnityEngine.Object.Destroy(root); UnityEngine.Object.Destroy(plain);
            }
        }
    }
}
