/*
 * Runs a batch fit check over every wearable in the bundled catalogue and writes the evidence to
 * disk. Start wraps the Check coroutine in Flatten and hooks Advance to MagicaCloth's
 * after-rendering delegate, so each batch step runs once per rendered frame after cloth
 * simulation. Check builds a wizard for each case, lets it settle in each pose, then calls
 * Measure, which adds failures to the shared Results, and takes a still through CapturePixels.
 * Once the runner is exhausted or throws, Advance saves results.json and the CSVs, logs a summary,
 * and passes an exit code to Finish. OnDestroy unhooks the callbacks and disposes of encoders and
 * fixture packages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Torrinex {
public sealed partial class WearableBatchProbe : MonoBehaviour {
    /// <summary>
    /// When set, receives the batch exit code in place of Application.Quit, so a host can keep the
    /// player running.
    /// </summary>
    public System.Action<int> Completed;
    public Action<Transform, string, string, string[], string> ExportPackage;
    /// <summary>
    /// One result per catalogue case. Max fields start at 0 and grow through Mathf.Max.
    /// minimumDownwardAlignment starts at 1 and minimumHangerPivotClearance at float.MaxValue, so
    /// Mathf.Min across poses can only lower them.
    /// </summary>
    [System.Serializable] sealed class Row {
        public string item, design, outfit, status, exclusionReason, template;
        public float authoredContactDepth;
        public string[] companions;
        public float maxCompanionPenetration;
        public string worstCompanionContact;
        public float maxPenetration, maxLengthError, maxAttachmentError;
        public float maxSupportedLengthChange, maxRigidGeometryError, maxCompoundGeometryError, maxRefitDisplacement, maxLayerPoseError;
        public string worstContact, mountFrame;
        public int layerContacts, refreshedLayerContacts;
        public float minimumDownwardAlignment = 1, worstVertexProxyClearance, minimumHangerPivotClearance = float.MaxValue, hangerRadius;
        public Vector3 worstVertexInWizard;
        public int activeRenderers;
        public string[] shaderMaterialBindings;
        public List<PoseTiming> poseTimings = new List<PoseTiming>();
        public List<string> failures = new List<string>();
    }
    /// <summary>
    /// Time spent on one pose of one row. Check fills seconds, captureSeconds and capturedFrames.
    /// </summary>
    [System.Serializable] sealed class PoseTiming {
        public string pose;
        public double seconds, captureSeconds, encodingSeconds;
        public int capturedFrames, automaticRenders, manualRenders;
    }
    /// <summary>
    /// Totals summed by CapturePhase across every capture that passes these phases. attempts is
    /// counted on entry and completed only after success, so their difference is the number of
    /// failed captures.
    /// </summary>
    [Serializable] public sealed class CapturePhases {
        public int attempts;
        public int completed;
        public double setupSeconds;
        public double renderRequestSeconds;
        public double readbackSeconds;
        public double cpuCopyOrPngSeconds;
        public double cleanupSeconds;
    }
    /// <summary>
    /// Whole-batch report that Save serialises to results.json with JsonUtility.
    /// </summary>
    [System.Serializable] sealed class Results {
        public bool windowsAccepted, visualAccepted, fullSet, independentHat;
        public string platform, version, gpu;
        public string[] catalogItems, bodyProfiles;
        public bool exportedPackage, costOnly, initialFitOnly, mutualComparison, layerComparison, rigidComparison;
        public bool rigidBodyMeshComparison, convexCompoundComparison, wornCompoundComparison, runtimeLayering;
        public string qualificationStandard = "Full-set, hat-only, and onepiece, each on the adult and child.";
        public string clipFormat;
        public bool automaticCameraRendering;
        public double elapsedSeconds, captureSeconds, encodingSeconds;
        public int capturedFrames, automaticRenders, manualRenders;
        public CapturePhases capturePhases = new CapturePhases();
        public List<Row> combinations = new List<Row>();
    }
    readonly Results results = new Results();
    /// <summary>
    /// OnDestroy forgets each package listed here and deletes its directory.
    /// </summary>
    readonly List<string> fixturePackages = new List<string>();
    readonly List<ReplayVideoEncoder> videoEncoders = new List<ReplayVideoEncoder>();
    /// <summary>
    /// The flattened Check enumerator. Advance steps it once per call.
    /// </summary>
    IEnumerator runner;
    string output;
    /// <summary>
    /// Header of samples.csv. Measure appends one line per pose.
    /// </summary>
    readonly List<string> samples = new List<string> { "Couture,Outfit,Pose,TraverseMax,LengthMax" };
    readonly List<string> motion = new List<string> { "Couture,Outfit,Seconds,Peak,Overshoot" };

    /// <summary>
    /// The callback takes precedence, and the early return keeps the application from quitting
    /// under a host.
    /// </summary>
    void Finish(int code) {
        if (Completed != null) { Completed(code); return; }
        Application.Quit(code);
    }
    /// <summary>
    /// Diagnostic snapshot for one pose, written by WriteContactState as &lt;pose&gt;.json.
    /// </summary>
    [Serializable] sealed class ContactState {
        public string pose;
        public string worstRecordedContact;
        public Vector3 point;
        public float previousLayerClearance, currentLayerClearance;
        public List<ParticleState> particles = new List<ParticleState>();
        public List<Vector2Int> edges = new List<Vector2Int>();
        public List<ContactShape> nearbyContacts = new List<ContactShape>();
    }
    [Serializable] sealed class ParticleState {
        public string rig;
        public bool fixedParticle;
        public Vector3 solved, display;
        public float depth, radius;
    }
    /// <summary>
    /// A capsule collider near the cloth: its end points a and b, its radius, and the closest
    /// particle with its surface gap.
    /// </summary>
    [Serializable] sealed class ContactShape {
        public string name, sourceAnchor;
        public Vector3 a, b;
        public float radius;
        public int nearestParticle;
        public float particleSurfaceClearance;
    }
    /// <summary>
    /// When set, OnDestroy removes it from RenderPipelineManager.beginCameraRendering.
    /// </summary>
    Action<ScriptableRenderContext, Camera> cameraRendered;
    bool capturing;
    long startedAt;
    /// <summary>
    /// Converts a Stopwatch tick difference to seconds. For example, 25,000,000 ticks at a
    /// frequency of 10,000,000 gives 2.5 s.
    /// </summary>
    static double Elapsed(long at) { return (Stopwatch.GetTimestamp() - at) / (double)Stopwatch.Frequency; }
    /// <summary>
    /// Captures at a fixed 600x660 and records phase timings into results. The finally block counts
    /// the frame and its time even if the capture throws.
    /// </summary>
    byte[] CaptureEvidence(Camera camera, bool png) {
        long total = Stopwatch.GetTimestamp();
        capturing = true;
        try { return CapturePixels(camera, png, 600, 660, results.capturePhases); }
        finally { capturing = false; results.capturedFrames++; results.captureSeconds += Elapsed(total); }
    }
    void CaptureEvidence(Camera camera, string path) { File.WriteAllBytes(path + ".png", CaptureEvidence(camera, true)); }
    // The batch: every wearable of the bundled catalogue on each body it qualifies on, fitted and left to
    // settle, then measured at rest, in flight and in the showcase pose, with a still of each. A row with
    // any failure fails the batch; an item with nothing to fit is excluded, with the reason.
    IEnumerator Check() {
        startedAt = Stopwatch.GetTimestamp();
        // The environment variable overrides the default folder. The trailing slash lets later
        // code append file names directly.
        output = (Environment.GetEnvironmentVariable("TORRINEX_WEARABLE_BATCH_OUTPUT") ?? Path.Combine(Application.persistentDataPath, "wearable-batch")) + "/";
        Directory.CreateDirectory(output);
        results.platform = Application.platform.ToString();
        results.version = Application.version;
        results.gpu = SystemInfo.graphicsDeviceName;
        var catalog = JsonUtility.FromJson<OddmentCatalog>(Resources.Load<TextAsset>("oddments").text);
        results.catalogItems = catalog.items.Select(i => i.id).ToArray();
        results.bodyProfiles = WardrobeFitStandards.Bodies;
        // One material is shared by every wizard's cloth and trim, and is destroyed after the
        // loop.
        var material = new Material(Resources.Load<Shader>("Torrinex/Lit"));
        var camera = ReviewCamera();
        foreach (var pair in WardrobeFitStandards.Cases(catalog.items)) {
            var item = catalog.items.First(i => i.id == pair.item);
            // The status stays FAIL until all poses pass, so a row cut short by an exception is
            // still FAIL, and Advance can relabel it ERROR.
            var row = new Row { item = item.id, design = item.recipe, outfit = pair.outfit, status = "FAIL", companions = Array.Empty<string>() };
            // The row is added before any work, so Advance's LastOrDefault finds the row in
            // progress if a later step throws.
            results.combinations.Add(row);
            var wizard = new GameObject("Wearable batch " + item.id + " on " + pair.outfit).AddComponent<WizardAppearance>();
            wizard.enabled = false;
            wizard.clothPresets = new[] { material };
            wizard.trimPresets = new[] { material };
            wizard.Build();
            // Only the item under test and its paired outfit are worn.
            wizard.Wardrobe.SetLook(catalog.items.Where(i => i.id == item.id || i.id == pair.outfit), false);
            // Waits up to 30 real seconds for every rig to report Ready or Failed. Rigs still
            // pending at the deadline are caught by the "rig not ready" check below.
            var deadline = Time.realtimeSinceStartup + 30f;
            while (wizard.GetComponentsInChildren<WearableRig>().Any(r => !r.Ready && !r.Failed) && Time.realtimeSinceStartup < deadline) yield return null;
            var itemRoot = wizard.Wardrobe.Presentation.Find(item.slot + "\u2011sibling");
            var rigs = itemRoot != null ? itemRoot.GetComponentsInChildren<WearableRig>() : Array.Empty<WearableRig>();
            // Nothing to measure: a missing root means the item was not worn, and a root without
            // rigs has nothing to simulate.
            if (rigs.Length == 0) {
                row.status = "EXCLUDED";
                row.exclusionReason = itemRoot == null ? "not worn" : "no wearable rig";
                Object.Destroy(wizard.gameObject);
                continue;
            }
            if (rigs.Any(r => !r.Ready || r.Failed)) row.failures.Add("rig not ready");
            row.activeRenderers = itemRoot.GetComponentsInChildren<Renderer>().Count(r => r.enabled);
            foreach (var pose in new[] { "rest", "flight", "showcase" }) {
                var timing = new PoseTiming { pose = pose };
                long posedAt = Stopwatch.GetTimestamp();
                // Each pose settles for 90 frames. Flight time advances frame/60, reaching about
                // 1.48 s on the last frame. Showcase is held at 1, and rest applies no pose.
                for (int frame = 0; frame < 90; frame++) {
                    if (pose == "flight") wizard.PoseFlightPreview(frame / 60f);
                    else if (pose == "showcase") wizard.PoseShowcase(1f);
                    yield return null;
                }
                Measure(wizard, itemRoot, rigs, row, pose);
                // Angle 0 places the camera at a yaw of 25 degrees.
                FrameCamera(camera, wizard, 0);
                long capturedAt = Stopwatch.GetTimestamp();
                CaptureEvidence(camera, output + item.id + "_" + pair.outfit + "_" + pose);
                timing.captureSeconds = Elapsed(capturedAt);
                timing.capturedFrames = 1;
                // Covers settling, measuring and capture together, not only the capture.
                timing.seconds = Elapsed(posedAt);
                row.poseTimings.Add(timing);
            }
            if (row.failures.Count == 0) row.status = "PASS";
            Object.Destroy(wizard.gameObject);
            // Destroy is deferred to the end of the frame, so waiting one frame lets the wizard go
            // before the next one is built.
            yield return null;
        }
        Object.Destroy(camera.gameObject);
        Object.Destroy(material);
    }
    /// <summary>
    /// Turns off vsync and the frame cap and keeps running unfocused, so the batch advances as fast
    /// as frames render.
    /// </summary>
    void Start() {
        Application.runInBackground = true;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        runner = Flatten(Check());
        // The batch is stepped from MagicaCloth's after-rendering callback rather than a Unity
        // coroutine, so each step sees the cloth results of that frame.
        MagicaManager.afterRenderingDelegate += Advance;
    }
    void OnDestroy() {
        MagicaManager.afterRenderingDelegate -= Advance;
        if (cameraRendered != null) RenderPipelineManager.beginCameraRendering -= cameraRendered;
        foreach (var encoder in videoEncoders) encoder.Dispose();
        videoEncoders.Clear();
        foreach (var package in fixturePackages) {
            CollectionAsset.Forget(package);
            var directory = CollectionAsset.DirectoryFor(package);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
    void Save() {
        results.elapsedSeconds = Elapsed(startedAt);
        File.WriteAllText(output + "results.json", JsonUtility.ToJson(results, true));
        File.WriteAllLines(output + "samples.csv", samples);
        File.WriteAllLines(output + "motion.csv", motion);
    }
    /// <summary>
    /// Steps the runner once per rendered frame. When it finishes, Advance unhooks itself, saves,
    /// and logs a summary. For example, 10 rows with 2 excluded and 1 failed log "ONLOAD_INCOMPLETE
    /// 7/8 passed; 2 excluded" and exit with 1. Excluded rows have no failures, so they never count
    /// as failed.
    /// </summary>
    void Advance() {
        try {
            if (runner.MoveNext()) return;
            MagicaManager.afterRenderingDelegate -= Advance;
            Save();
            var failedRows = results.combinations.Count(r => r.failures.Count > 0);
            var excludedRows = results.combinations.Count(r => r.status == "EXCLUDED");
            var measuredRows = results.combinations.Count - excludedRows;
            if (results.costOnly)
                Debug.Log("ONLOAD_COST_ONLY");
            else Debug.Log(string.Format("{0} {1}/{2} passed; {3} excluded", failedRows == 0 && measuredRows > 0 ? "ONLOAD_COMPLETE" : "ONLOAD_INCOMPLETE", measuredRows - failedRows, measuredRows, excludedRows));
            // Exit code 0 needs no failed rows and at least one measured row, unless costOnly is
            // set.
            Finish(failedRows == 0 && (results.costOnly || measuredRows > 0) ? 0 : 1);
        } catch (Exception error) {
            // Unhooks first so that no further step runs after an exception.
            MagicaManager.afterRenderingDelegate -= Advance;
            var last = results.combinations.LastOrDefault();
            // Only a row still marked FAIL, meaning one that was in progress, is relabelled ERROR
            // with the exception's type and message.
            if (last != null && last.status == "FAIL") {
                last.status = "ERROR";
                last.failures.Add(error.GetType().Name + ":" + error.Message);
            }
            // output is null if the exception came before Check assigned it, and then there is
            // nowhere to save.
            if (output != null) Save();
            Debug.LogException(error);
            Finish(1);
        }
    }
    /// <summary>
    /// Aims at a point 0.85 units (1.25 for a full set) up the visual body's local axis. The camera
    /// sits 6 units out and 0.4 up, turned angle*90+25 degrees about world Y. For example, angle 1
    /// gives 115 degrees.
    /// </summary>
    public static void FrameCamera(Camera camera, WizardAppearance wizard, int angle, bool fullSet = false) {
        var target = wizard.VisualBody.TransformPoint(Vector3.up * (fullSet ? 1.25f : .85f));
        camera.orthographicSize = fullSet ? 2.05f : 1.45f;
        camera.transform.position = target + Quaternion.Euler(0, angle * 90 + 25, 0) * new Vector3(0, .4f, 6);
        camera.transform.LookAt(target);
    }
    /// <summary>
    /// Measures one pose and folds it into the row's running maxima, adding a failure for each
    /// threshold exceeded.
    /// </summary>
    void Measure(WizardAppearance wizard, Transform itemRoot, WearableRig[] rigs, Row row, string pose, bool measurePhysics = true) {
        foreach (var layer in wizard.GetComponentsInChildren<WearableLayerContacts>())
            row.maxLayerPoseError = Mathf.Max(row.maxLayerPoseError, layer.MaxPoseError);
        // The comparison uses the row-wide maximum, so a layer error found in one pose is reported
        // again in each later pose.
        if (row.maxLayerPoseError > 0.0001f)
            row.failures.Add(pose + " layer pose error " + row.maxLayerPoseError.ToString("G9", CultureInfo.InvariantCulture));
        // Lists the distinct attachment frame names of rigs that have no DetailOwner, with "none"
        // for rigs without a frame.
        row.mountFrame = string.Join(",", rigs.Where(r => r.DetailOwner == null).Select(r => r.AttachmentFrame != null ? r.AttachmentFrame.name : "none").Distinct());
        // The collision targets are the other pieces worn at the fixed anchors. The item's own
        // root is skipped so it is not tested against itself.
        var queries = new List<(string, WearableMeshQuery)>();
        // A single scratch mesh is reused for every BakeMesh call and destroyed at the end.
        var mesh = new Mesh();
        foreach (var anchor in new[] { "HatAnchor", "BeltAnchor", "ShouldersAnchor", "HandLAnchor", "OddmentAnchor_CloakPin", "FamiliarAnchor", "HandRAnchor" }) {
            var root = wizard.Wardrobe.Presentation.Find(anchor);
            if (root == null || root == itemRoot) continue;
            // Static meshes count only if they are readable and their renderer is enabled.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
                if (filter.sharedMesh != null && filter.sharedMesh.isReadable && (filter.GetComponent<Renderer>()?.enabled ?? false))
                    queries.Add((anchor + "/" + filter.name, new WearableMeshQuery(WearableFitPose.RestMesh(filter), filter.transform.localToWorldMatrix)));
            foreach (var skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                if (!skinned.enabled) continue;
                skinned.BakeMesh(mesh);
                queries.Add((anchor + "/" + skinned.name, new WearableMeshQuery(mesh, skinned.transform.localToWorldMatrix)));
            }
        }
        // Per-pose extremes. downward starts at 1, which means pointing straight down.
        float penetration = 0, lengthError = 0, downward = 1;
        foreach (var rig in rigs) {
            if (measurePhysics) {
                var rigid = rig.GetComponent<WearableRigidComparison>();
                if (rigid != null) {
                    row.maxCompoundGeometryError = Mathf.Max(row.maxCompoundGeometryError, rigid.CompoundSourceError);
                    var geometryError = rigid.GeometryError();
                    row.maxRigidGeometryError = Mathf.Max(row.maxRigidGeometryError, geometryError);
                    // Rigid geometry and attachment errors both fail above 0.002.
                    if (geometryError > 0.002f) row.failures.Add(pose + " rigid geometry error " + geometryError.ToString("G9", CultureInfo.InvariantCulture));
                }
                var hanger = rig.GetComponent<WearableHanger>();
                if (hanger != null) {
                    row.hangerRadius = hanger.radius;
                    // Clearance is measured at the first bone, taken as the hanger pivot.
                    row.minimumHangerPivotClearance = Mathf.Min(row.minimumHangerPivotClearance, ProxyClearance(rig, rig.Bones[0].position));
                }
                var attachmentError = rig.AttachmentError();
                row.maxAttachmentError = Mathf.Max(row.maxAttachmentError, attachmentError);
                if (attachmentError > 0.002f) row.failures.Add(pose + " attachment error " + attachmentError.ToString("G9", CultureInfo.InvariantCulture));
                for (var bone = 0; bone < rig.Bones.Length; bone++) {
                    var parent = rig.ParentIndex(bone);
                    if (parent < 0) continue;
                    // Relative stretch between a bone and its parent. For example, a distance of
                    // 0.11 against a rest length of 0.10 gives 0.1. Pairs where both bones are
                    // pinned are tracked separately and never fail.
                    var change = Mathf.Abs(Vector3.Distance(rig.Bones[bone].position, rig.Bones[parent].position) / rig.WorldRestLength(bone) - 1);
                    if (rig.Pins.Contains(bone) && rig.Pins.Contains(parent)) row.maxSupportedLengthChange = Mathf.Max(row.maxSupportedLengthChange, change);
                    else lengthError = Mathf.Max(lengthError, change);
                }
                // Walks from the end bone to the root and takes the dot product of root-to-end
                // with world down: 1 hangs straight down, and -1 points straight up.
                var end = rig.EndBone > 0 ? rig.EndBone : rig.Bones.Length - 1;
                var start = end;
                while (rig.ParentIndex(start) >= 0) start = rig.ParentIndex(start);
                if (start != end) downward = Mathf.Min(downward, Vector3.Dot((rig.Bones[end].position - rig.Bones[start].position).normalized, Vector3.down));
            }
            foreach (var skin in rig.Skins) {
                skin.BakeMesh(mesh);
                foreach (var vertex in mesh.vertices) {
                    var world = skin.transform.TransformPoint(vertex);
                    foreach (var query in queries) {
                        var depth = query.Item2.IsClosed ? query.Item2.Penetration(world) : 0;
                        // The worst contact is replaced only when the depth beats both this pose
                        // and earlier poses, so it always names the deepest vertex seen on the
                        // row.
                        if (depth > Mathf.Max(penetration, row.maxPenetration)) {
                            row.worstContact = skin.name + " vs " + query.Item1 + " at " + pose;
                            row.worstVertexInWizard = wizard.transform.InverseTransformPoint(world);
                            row.worstVertexProxyClearance = ProxyClearance(rig, world);
                        }
                        penetration = Mathf.Max(penetration, depth);
                    }
                }
                // Open surfaces have no inside, so depth is taken only from closed queries, and
                // open ones are tested for surface crossing instead.
                foreach (var query in queries.Where(q => !q.Item2.IsClosed))
                    if (query.Item2.IntersectsSurface(mesh, skin.transform.localToWorldMatrix))
                        row.failures.Add(pose + " surface crossing " + skin.name + " with " + query.Item1);
            }
        }
        // Items without rigs are judged on their authored static meshes.
        if (rigs.Length == 0) {
            float authoredDepth = 0;
            foreach (var filter in itemRoot.GetComponentsInChildren<MeshFilter>()) {
                if (filter.GetComponent<Renderer>()?.enabled != true || filter.sharedMesh == null) continue;
                foreach (var vertex in filter.sharedMesh.vertices) {
                    var world = filter.transform.TransformPoint(vertex);
                    // Each vertex must lie inside WearableData's bounds, tested in the wizard's
                    // local space.
                    if (!WearableData.Bounded(wizard.transform.InverseTransformPoint(world)))
                        row.failures.Add(pose + " vertex outside wearable bounds");
                    foreach (var query in queries) {
                        var depth = query.Item2.IsClosed ? query.Item2.Penetration(world) : 0;
                        if (depth > authoredDepth) {
                            authoredDepth = depth;
                            row.worstContact = filter.name + " with " + query.Item1;
                            row.worstVertexInWizard = wizard.transform.InverseTransformPoint(world);
                        }
                    }
                }
            }
            // Supported cloth skips the open-surface crossing test and the authored depth limit.
            var supportedCloth = itemRoot.GetComponentsInChildren<WearableTemplate>().Any(t => t.kind == WearableTemplate.Kind.SupportedCloth);
            if (!supportedCloth)
                foreach (var query in queries.Where(q => !q.Item2.IsClosed))
                    foreach (var filter in itemRoot.GetComponentsInChildren<MeshFilter>())
                        if (filter.sharedMesh != null && (filter.GetComponent<Renderer>()?.enabled ?? false) && query.Item2.IntersectsSurface(filter.sharedMesh, filter.transform.localToWorldMatrix))
                            row.failures.Add(pose + " surface crossing " + filter.name + " with " + query.Item1);
            row.authoredContactDepth = Mathf.Max(row.authoredContactDepth, authoredDepth);
            if (!itemRoot.GetComponentsInChildren<WearableTemplate>().Any(t => t.kind == WearableTemplate.Kind.SupportedCloth) && authoredDepth > 0.005f)
                row.failures.Add(pose + " authored contact depth " + authoredDepth.ToString("G9", CultureInfo.InvariantCulture));
        }
        // When companions are listed, the skins of this item's rigs are tested against the skins
        // of every other rig on the wizard.
        if (row.companions.Length != 0) {
            var own = rigs.SelectMany(r => r.Skins).ToArray();
            var others = wizard.GetComponentsInChildren<WearableRig>().Except(rigs).SelectMany(r => r.Skins).ToArray();
            float peerDepth = 0;
            void Against(SkinnedMeshRenderer[] sources, SkinnedMeshRenderer[] targets) {
                foreach (var target in targets) {
                    target.BakeMesh(mesh);
                    var query = new WearableMeshQuery(mesh, target.transform.localToWorldMatrix);
                    foreach (var source in sources) {
                        source.BakeMesh(mesh);
                        foreach (var vertex in mesh.vertices) {
                            var depth = query.Penetration(source.transform.TransformPoint(vertex));
                            peerDepth = Mathf.Max(peerDepth, depth);
                            if (depth > row.maxCompanionPenetration) {
                                row.maxCompanionPenetration = depth;
                                row.worstCompanionContact = source.name + " vs " + target.name + " at " + pose;
                            }
                        }
                    }
                }
            }
            // Depth is measured only for source vertices, so both directions are run to catch
            // either side poking through.
            Against(own, others);
            Against(others, own);
            if (peerDepth > 0.005f)
                row.failures.Add(pose + " companion penetration " + peerDepth.ToString("G9", CultureInfo.InvariantCulture));
        }
        Object.Destroy(mesh);
        row.maxPenetration = Mathf.Max(row.maxPenetration, penetration);
        row.maxLengthError = Mathf.Max(row.maxLengthError, lengthError);
        row.minimumDownwardAlignment = Mathf.Min(row.minimumDownwardAlignment, downward);
        // Fails on penetration over 0.005 or relative length error over 0.15, which is 15% stretch
        // or compression.
        if (penetration > 0.005f)
            row.failures.Add(pose + " penetration " + penetration.ToString("G9", CultureInfo.InvariantCulture));
        if (lengthError > 0.15f)
            row.failures.Add(pose + " length error " + lengthError.ToString("G9", CultureInfo.InvariantCulture));
        // Invariant formatting keeps the decimal point stable so the CSV parses the same in any
        // locale.
        samples.Add(FormattableString.Invariant($"{row.item},{row.outfit},{pose},{penetration},{lengthError},{downward}"));
    }
    /// <summary>
    /// Returns the smallest signed gap from the point to any body or head capsule: distance to the
    /// segment minus the radius. The result is negative inside a capsule, and float.MaxValue when
    /// the rig has no shapes.
    /// </summary>
    static float ProxyClearance(WearableRig rig, Vector3 point) {
        var clearance = float.MaxValue;
        foreach (var shape in rig.Surfaces.Shapes.Concat(rig.Surfaces.HeadShapes)) {
            WearableSurfaces.WorldShape(shape, out var start, out var end, out var radius);
            clearance = Mathf.Min(clearance, WearableBodyShell.DistanceToSegment(point, start, end) - radius);
        }
        return clearance;
    }
    /// <summary>
    /// Dumps MagicaCloth particle, edge and nearby collider data for the given rigs, centred on the
    /// row's worst vertex, to &lt;folder&gt;/&lt;pose&gt;.json.
    /// </summary>
    static void WriteContactState(WizardAppearance wizard, WearableRig[] rigs, Row row, string pose, string folder) {
        // Stored as a world offset from the wizard's position, not an absolute position.
        var state = new ContactState { pose = pose, worstRecordedContact = row.worstContact, point = wizard.transform.TransformPoint(row.worstVertexInWizard) - wizard.transform.position };
        foreach (var rig in rigs) {
            var team = MagicaManager.Team.GetTeamDataRef(rig.Cloth.Process.TeamId);
            var parameters = MagicaManager.Team.GetParametersRef(rig.Cloth.Process.TeamId);
            var vmesh = MagicaManager.VMesh;
            var simulation = MagicaManager.Simulation;
            // Particles from all rigs share one list, so edge indices are shifted by this rig's
            // first particle index.
            var firstParticle = state.particles.Count;
            for (var index = 0; index < team.particleChunk.dataLength; index++) {
                var depth = vmesh.vertexDepths[team.proxyCommonChunk.startIndex + index];
                var particle = team.particleChunk.startIndex + index;
                state.particles.Add(new ParticleState {
                    rig = rig.name, fixedParticle = vmesh.attributes[team.proxyCommonChunk.startIndex + index].IsFixed(),
                    solved = simulation.nextPosArray[particle], display = simulation.dispPosArray[particle],
                    depth = depth, radius = DataUtility.EvaluateCurve(ref parameters.radiusCurveData, depth) * team.scaleRatio });
            }
            for (var index = 0; index < team.proxyEdgeChunk.dataLength; index++) {
                var edge = vmesh.edges[team.proxyEdgeChunk.startIndex + index];
                state.edges.Add(new Vector2Int(firstParticle + edge.x, firstParticle + edge.y));
            }
            var contacts = rig.Surfaces.Contacts.ToList();
            var shapes = rig.Surfaces.Shapes.Concat(rig.Surfaces.HeadShapes).ToArray();
            foreach (var collider in rig.Cloth.SerializeData.colliderCollisionConstraint.colliderList.OfType<MagicaCapsuleCollider>()) {
                var size = collider.GetSize();
                // The radius is the larger of size x and y times the absolute x scale. The end
                // points sit along local up and down at half of size.z minus that larger value.
                var radius = Mathf.Max(size.x, size.y) * Mathf.Abs(collider.transform.lossyScale.x);
                var top = collider.transform.TransformPoint(Vector3.up * (size.z * .5f - Mathf.Max(size.x, size.y)));
                var bottom = collider.transform.TransformPoint(Vector3.down * (size.z * .5f - Mathf.Max(size.x, size.y)));
                var nearest = -1;
                var clearance = float.PositiveInfinity;
                for (var index = firstParticle; index < state.particles.Count; index++) {
                    var particle = state.particles[index];
                    // Gap between the particle sphere and the capsule surface. It is negative when
                    // they overlap.
                    var gap = WearableBodyShell.DistanceToSegment(particle.display, top, bottom) - radius - particle.radius;
                    if (gap < clearance) { clearance = gap; nearest = index; }
                }
                var contactIndex = contacts.IndexOf(collider);
                // The collider's index in the contact list is used to pick its source shape. It
                // stays null when the collider is not listed or the index exceeds the shapes.
                var sourceAnchor = contactIndex >= 0 && contactIndex < shapes.Length ? shapes[contactIndex].anchor.name : null;
                // A collider is kept only if it lies within 0.25 of some particle or of the worst
                // point.
                if (clearance < .25f || WearableBodyShell.DistanceToSegment(state.point, top, bottom) - radius < .25f)
                    state.nearbyContacts.Add(new ContactShape { name = collider.name, sourceAnchor = sourceAnchor, a = top, b = bottom, radius = radius, nearestParticle = nearest, particleSurfaceClearance = clearance });
            }
            var layer = rig.GetComponent<WearableLayerContacts>();
            if (layer != null) {
                state.previousLayerClearance = layer.MovingClearance(state.point, false);
                state.currentLayerClearance = layer.MovingClearance(state.point, true);
            }
        }
        File.WriteAllText(folder + "/" + pose + ".json", JsonUtility.ToJson(state, true));
    }
    /// <summary>
    /// Runs nested coroutines inline. When a step yields an IEnumerator, that enumerator is pushed
    /// and run, with its own yields passed out, and the parent resumes once it ends. Any other
    /// yielded value, such as null, is passed straight through.
    /// </summary>
    static IEnumerator Flatten(IEnumerator root) {
        var stack = new Stack<IEnumerator>();
        stack.Push(root);
        while (stack.Count > 0) {
            var top = stack.Peek();
            if (!top.MoveNext()) { stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
            yield return top.Current;
        }
    }
    /// <summary>
    /// Sets global trilight ambient lighting and creates a directional key light, then returns an
    /// orthographic camera that clears to a solid colour. The caller owns the camera.
    /// </summary>
    public static Camera ReviewCamera() {
        RenderSettings.ambientMode = AmbientMode.Trilight; RenderSettings.ambientSkyColor = new Color(.72f, .8f, .88f); RenderSettings.ambientEquatorColor = new Color(.57f, .62f, .67f); RenderSettings.ambientGroundColor = new Color(.3f, .35f, .4f);
        var light = new GameObject("Review Key Light", typeof(Light)).GetComponent<Light>(); light.type = LightType.Directional; light.color = new Color(1, .94f, .83f); light.intensity = 1.35f; light.transform.rotation = Quaternion.Euler(38, -34, 0);
        var camera = new GameObject("Wearable Review Camera", typeof(Camera)).GetComponent<Camera>(); camera.orthographic = true; camera.nearClipPlane = .01f; camera.farClipPlane = 50; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.34f, .43f, .51f);
        return camera;
    }
    public static void Capture(Camera camera, string path) { File.WriteAllBytes(path + ".png", CapturePixels(camera, true)); }
    public static void Capture(Camera camera, string path, int width, int height) { File.WriteAllBytes(path + ".png", CapturePixels(camera, true, width, height)); }
    /// <summary>
    /// The overloads default to 600x660 and record no phase timings.
    /// </summary>
    public static byte[] CapturePixels(Camera camera, bool png) { return CapturePixels(camera, png, 600, 660); }
    public static byte[] CapturePixels(Camera camera, bool png, int width, int height) { return CapturePixels(camera, png, width, height, null); }
    /// <summary>
    /// Renders the camera into a temporary sRGB target and reads it back as RGB24, returning PNG
    /// bytes or the raw bytes. Timing is split into phases 0 to 4: setup, render, readback, copy or
    /// encode, and cleanup.
    /// </summary>
    static byte[] CapturePixels(Camera camera, bool png, int width, int height, CapturePhases phases) {
        long at = Stopwatch.GetTimestamp();
        var phase = 0;
        if (phases != null) phases.attempts++;
        RenderTexture target = null;
        Texture2D texture = null;
        var previousActive = RenderTexture.active;
        var previousTarget = camera.targetTexture;
        try {
            // The target is a temporary 24-bit-depth render texture. It is released in the finally
            // block along with the readback texture.
            target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 1);
            texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
            // A URP single-camera request is used when the pipeline supports it. Otherwise the
            // camera renders straight into the target, and its target texture is restored in
            // finally.
            var supported = RenderPipeline.SupportsRenderRequest(camera, request);
            CapturePhase(phases, phase++, ref at);
            if (supported) RenderPipeline.SubmitRenderRequest(camera, request);
            else { camera.targetTexture = target; camera.Render(); }
            CapturePhase(phases, phase++, ref at);
            RenderTexture.active = target;
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            CapturePhase(phases, phase++, ref at);
            var raw = texture.GetRawTextureData<byte>();
            var lit = false;
            // Samples every 113th byte. One byte above 8 counts as lit, and a frame with no such
            // sample is treated as blank and throws.
            for (var index = 0; index < raw.Length; index += 113)
                if (raw[index] > 8) { lit = true; break; }
            if (!lit) throw new InvalidOperationException("The review capture was blank on " + SystemInfo.graphicsDeviceName + ".");
            var bytes = png ? texture.EncodeToPNG() : raw.ToArray();
            CapturePhase(phases, phase++, ref at);
            if (phases != null) phases.completed++;
            return bytes;
        } finally {
            // Charges the time since the last mark to the phase reached. On success that phase is
            // 4. On an exception it is the phase that failed, so a throw in ReadPixels lands in
            // readbackSeconds.
            CapturePhase(phases, phase, ref at);
            RenderTexture.active = previousActive;
            camera.targetTexture = previousTarget;
            if (texture != null) Object.Destroy(texture);
            if (target != null) RenderTexture.ReleaseTemporary(target);
            CapturePhase(phases, 4, ref at);
        }
    }
    /// <summary>
    /// Always moves the timestamp forward, even without phases, so the next phase measures only its
    /// own span. Phases outside 0 to 4 are discarded.
    /// </summary>
    static void CapturePhase(CapturePhases phases, int phase, ref long at) {
        var now = Stopwatch.GetTimestamp();
        var seconds = (now - at) / (double)Stopwatch.Frequency;
        at = now;
        if (phases == null) return;
        switch (phase) {
            case 0: phases.setupSeconds += seconds; break;
            case 1: phases.renderRequestSeconds += seconds; break;
            case 2: phases.readbackSeconds += seconds; break;
            case 3: phases.cpuCopyOrPngSeconds += seconds; break;
            case 4: phases.cleanupSeconds += seconds; break;
        }
    }
}
}
