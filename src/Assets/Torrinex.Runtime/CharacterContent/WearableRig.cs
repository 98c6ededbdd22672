/*
 * Turns authored scarves, cords, drapes, ribbons, test panels and hangers into cloth-driven
 * skinned meshes. Each factory checks its input and lays out a node list with a parent array,
 * where most factories add a coincident root at node 0. CreateBones turns that list into a
 * rendered bone tree under the rig and a matching simulation tree under the avatar's shared
 * simulation space. StartCloth, or direct setup for bone curves, configures a MagicaCloth
 * component, can build a hidden rail cage, and queues a build that starts one frame later. Each
 * frame LateUpdate mirrors the rig pose, repositions pins and pushes air drag, and after every
 * solver step SampleSimulation copies simulation poses onto the rendered bones. Child detail rigs
 * are reached through `details` for readiness, clocks, culling, resets and release, and a static
 * cache reuses fitted mesh geometry between identical binds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace Torrinex {
  // This component simulates scarves, cords, capes and hanging fasteners worn
  // by an avatar. Authored meshes are cloned into skinned renderers bound to
  // generated bones, and a parallel tree of simulation bones drives
  // MagicaCloth. After each simulation step the simulated poses are copied to
  // the rendered bones.
  //
  // Wearables share one inertia anchor from the avatar's
  // WearableSimulationSpace, and LateUpdate adds a quadratic air drag against
  // the relative wind.
  [DefaultExecutionOrder(200)]
  public sealed class WearableRig : MonoBehaviour {
    /// <summary>
    /// Chooses StartCloth's default damping (Plush 0.18, Woven 0.07), and most factories pick a
    /// higher drag for Woven.
    /// </summary>
    public enum MaterialKind { Woven, Plush }

    /// <summary>
    /// Flag passed to VertexAttribute.SetFlag for every cage vertex whose node is outside
    /// supportedNodes, including graph centre vertices.
    /// </summary>
    private const byte CollisionOffFlag = 8;

    /// <summary>
    /// Reused buffer that SampleDrape refills from the cage mesh each step. AttachmentError reads
    /// it, so the cage branch there is only taken after at least one sample.
    /// </summary>
    private readonly List<Vector3> cageVertices = new List<Vector3>();
    /// <summary>
    /// Only bone curve drivers create these two frames: input under simulationRoot, output under
    /// the rig. Every root bone of either tree is reparented onto them, so FollowAttachment can
    /// move all pinned chains with one local pose.
    /// </summary>
    private Transform boneInputFrame;
    private Transform boneOutputFrame;
    /// <summary>
    /// Separate host for a bone curve's MagicaCloth, placed under the simulation space rather than
    /// simulationRoot. ReleaseForRebuild and OnDestroy destroy it explicitly.
    /// </summary>
    private Transform boneClothHost;
    private Transform[][] curveDrivers;
    private Transform cageFrame;
    private MeshFilter cageFilter;
    /// <summary>
    /// Rails per cage cross-section: 2 makes a flat strip, 6 a hexagonal tube. Rail r of node n is
    /// vertex (n - 1) * cageRailCount + r, because node 0 gets no rails.
    /// </summary>
    private int cageRailCount = 2;
    /// <summary>
    /// Distance of each rail from its node centre whenever cageNodeRadii is null.
    /// </summary>
    private float cageSectionRadius = 0.01f;
    /// <summary>
    /// Holds rig-space node centres while the cage is built. SampleDrape overwrites them with
    /// averaged simulated rail positions in cage-frame space.
    /// </summary>
    private Vector3[] cageCentres;
    /// <summary>
    /// Rest orientation per node (forward along the chain, up towards the upper rail). SampleDrape
    /// multiplies the current frame by its inverse to get a bone rotation relative to rest.
    /// </summary>
    private Quaternion[] cageRestFrames;
    /// <summary>
    /// Node used to measure each cage node's direction: its child, or its parent at the end of a
    /// chain.
    /// </summary>
    private int[] cageNeighbours;
    /// <summary>
    /// Pinned cage vertices paired with their rest positions; AttachmentError measures drift from
    /// these.
    /// </summary>
    private readonly List<(int, Vector3)> cagePins =
      new List<(int, Vector3)>();
    /// <summary>
    /// When set, a pinned node fixes only the rail that faces the rig's vertical axis, and
    /// SampleDrape lets pinned nodes rotate instead of forcing identity.
    /// </summary>
    private bool pinContactSide;
    /// <summary>
    /// Set only by graph drivers. Gives per-node rail radii and makes CreateDrapeCage add centre
    /// fans and end caps.
    /// </summary>
    private float[] cageNodeRadii;
    /// <summary>
    /// Set only by graph drivers: the next node on the same path, or -1 at a path end.
    /// CreateDrapeCage uses it instead of searching boneParents for a child.
    /// </summary>
    private int[] cageNext;
    /// <summary>
    /// Set by InstallRibbon so FollowAttachment returns every simulation bone to rest before
    /// placing the pins.
    /// </summary>
    private bool ribbonAnimationPose;
    /// <summary>
    /// Keyed by node index; BindPinAnimation fills it and AnimatedPinPoint reads it.
    /// </summary>
    private readonly Dictionary<int, AnimatedPin> animatedPins =
      new Dictionary<int, AnimatedPin>();
    /// <summary>
    /// Animated pin nodes sorted by tree depth, then index, so SamplePinAnimation places parents
    /// before their children.
    /// </summary>
    private int[] animatedPinOrder = Array.Empty<int>();
    /// <summary>
    /// Child rigs owned by this one. Ready, Failed, SolverCount, ParticleCount, SetClock,
    /// SetVisibilityCulling, ResetSimulation and ReleaseForRebuild all recurse into them.
    /// </summary>
    private readonly List<WearableRig> details = new List<WearableRig>();
    /// <summary>
    /// Passed to MagicaManager.SetSimulationFrequency before each cloth is configured.
    /// </summary>
    private const int SimulationFrequency = 150;
    /// <summary>
    /// Becomes true only from a successful OnBuildComplete callback, and ReleaseForRebuild clears
    /// it.
    /// </summary>
    private bool ready;
    private bool failed;
    /// <summary>
    /// Records that a build was asked for, so OnEnable can queue it if the rig was inactive when
    /// QueueClothBuild ran.
    /// </summary>
    private bool buildRequested;
    /// <summary>
    /// Guards against starting a second BuildWhenStarted coroutine; OnDisable clears it when it
    /// stops the coroutine.
    /// </summary>
    private bool buildQueued;
    private WearableRig detailOwner;
    private Transform simulationRoot;
    private Transform[] simulationBones;
    /// <summary>
    /// Set when CreateBones had to create a space for this rig; OnDestroy then destroys that space.
    /// </summary>
    private bool ownsSimulationSpace;
    /// <summary>
    /// Set on detail rigs whose simulation root hangs from an owner's simulation bone, so
    /// SyncSimulationRoot copies the local pose even if this transform is the space source.
    /// </summary>
    private bool simulationOnDetailBone;
    /// <summary>
    /// Makes ReleaseForRebuild run only once and keeps BoundCloth false afterwards.
    /// </summary>
    private bool released;
    /// <summary>
    /// Local rest poses of Bones, captured by CreateBones and again after CreateDrapeCage flattens
    /// the bones. RestoreRest and FollowAttachment also apply them to the simulation bones, which
    /// works because both trees have the same local layout.
    /// </summary>
    private Vector3[] restPositions;
    private Quaternion[] restRotations;
    private WizardAppearance appearance;
    private Transform attachment;
    /// <summary>
    /// Inverse of the attachment's pose relative to the rig at bind time. Multiplying the current
    /// relative pose by it gives the attachment's movement since binding, and it stays identity
    /// without an attachment.
    /// </summary>
    private Matrix4x4 attachmentBindInverse;
    /// <summary>
    /// Rest position of each node in the rig's node space, indexed like Bones; PinPosition and
    /// FollowAttachment place pins from it.
    /// </summary>
    private Vector3[] pinRestPoints;
    /// <summary>
    /// Nodes whose cage vertices keep collision; every other cage vertex gets CollisionOffFlag.
    /// </summary>
    private HashSet<int> supportedNodes;
    /// <summary>
    /// Becomes the cage motion constraint's maxDistance in CreateDrapeCage.
    /// </summary>
    private float supportedTravel;
    /// <summary>
    /// Position from the previous LateUpdate; the difference over deltaTime gives the rig's
    /// velocity for the air calculation.
    /// </summary>
    private Vector3 previousPosition;
    /// <summary>
    /// False after a reset, clock change or disable, so the next LateUpdate uses zero velocity
    /// instead of a velocity across a gap.
    /// </summary>
    private bool sampled;

    /// <summary>
    /// Pads a radius by 5 %, capped at 5 mm: 0.02 becomes 0.021, while 0.2 becomes 0.205 because
    /// 0.01 exceeds the cap.
    /// </summary>
    public static float CurveCollisionRadius(float radius) {
      return radius + Mathf.Min(0.005f, radius * 0.05f);
    }

    /// <summary>
    /// Builds a BoneCloth curve that can be pinned anywhere along its path and split at an anchor
    /// node, configured from a shipped JSON template instead of StartCloth.
    /// </summary>
    public static WearableRig CreateBoneCurveDriver(
        Transform parent, Vector3[] path, int[] pins, int anchor,
        float radius, WearableSurfaces surfaces, Transform attachment = null,
        float damping = 0.5f, float bendRestoration = 1) {
      // Radius must lie in [5 mm, 0.25 m], and damping and bendRestoration in [0, 1]; non-finite
      // values are rejected.
      if (parent == null || surfaces == null ||
          !float.IsFinite(radius) || radius < 5e-3f || radius > 0.25f ||
          !float.IsFinite(damping) || damping < 0 || damping > 1 ||
          !float.IsFinite(bendRestoration) || bendRestoration < 0 ||
          bendRestoration > 1) {
        throw new InvalidOperationException(
          "Invalid wearable curve driver request.");
      }
      // The shared inertia anchor only covers transforms under the space's Source, so the curve
      // must be placed there.
      if (parent != surfaces.Space.Source && !parent.IsChildOf(
            surfaces.Space.Source)) {
        throw new InvalidOperationException(
          "A wearable bone curve must live below its avatar's shared " +
          "acceleration anchor.");
      }
      // Node positions come from WearableBoneRest.Create; freelyDraping is true only when
      // bendRestoration is exactly 0.
      path = WearableBoneRest.Create(
        path, pins, anchor, freelyDraping: bendRestoration == 0);
      var go = new GameObject("WearableCurveDriver");
      go.transform.SetParent(parent, false);
      var rig = go.AddComponent<WearableRig>();
      // Any failure below releases what was built and destroys the object before rethrowing, so
      // the caller never receives a half-configured rig.
      try {
        MagicaManager.SetSimulationFrequency(SimulationFrequency);
        rig.Surfaces = surfaces;
        rig.Material = MaterialKind.Plush;
        rig.drag = 0.025f;
        rig.attachment = attachment;
        rig.attachmentBindInverse = attachment != null ?
          WearableFitPose.RelativeMatrix(attachment, go.transform)
            .inverse : Matrix4x4.identity;
        // Node 0 is the coincident root.
        var nodes = new[] { Vector3.zero }.Concat(path).ToArray();
        // The anchor node starts a new chain; nodes before it point
        // towards it and nodes after it point back to it.
        var parents = new int[nodes.Length];
        // The coincident root at node 0 is its own chain root and is always fixed through
        // fixedRoots.
        parents[0] = -1;
        // Path index `anchor` is node anchor + 1, because of the root inserted at slot 0.
        var splitNode = anchor + 1;
        // Example with five path points and anchor 2: splitNode is 3, giving parents 1→2, 2→3,
        // 3→-1, 4→3, 5→4, so both halves grow outwards from the anchor.
        for (var node = 1; node < parents.Length; node++) {
          parents[node] = node == splitNode ? -1 :
            (node < splitNode ? node + 1 : node - 1);
        }
        // Some parents have higher indices than their children here, which CreateBones handles by
        // parenting in a separate pass.
        rig.CreateBones(nodes, parents);
        // The last path node is the end bone, even when it belongs to the second chain.
        rig.EndBone = nodes.Length - 1;
        // Path pins shift up by one slot, and node 0 is prepended as a fixed root.
        rig.fixedRoots = pins.Select(p => p + 1).Prepend(0).ToArray();
        // pinRestPoints holds node positions, with index 0 as the coincident root, matching
        // fixedRoots' indexing.
        rig.pinRestPoints = nodes;
        // The input frame sits in simulation space and the output frame under the rig;
        // FollowAttachment gives both the same pose so the two trees stay aligned.
        rig.boneInputFrame = new GameObject("CurveBoneInput").transform;
        rig.boneInputFrame.SetParent(rig.simulationRoot, false);
        rig.boneOutputFrame =
          new GameObject("AuthoredCurveBoneOutput").transform;
        rig.boneOutputFrame.SetParent(go.transform, false);
        rig.generated.Add(rig.boneOutputFrame.gameObject);
        // Only chain roots move onto the frames; the other bones keep their parents and follow
        // them.
        for (var node = 0; node < parents.Length; node++) {
          if (parents[node] < 0) {
            rig.simulationBones[node].SetParent(rig.boneInputFrame, false);
            rig.Bones[node].SetParent(rig.boneOutputFrame, false);
          }
        }
        // The cloth component lives on its own host under the simulation space transform, not on
        // simulationRoot.
        rig.boneClothHost = new GameObject("BoneCurveClothHost").transform;
        rig.boneClothHost.SetParent(surfaces.Space.transform, false);
        rig.Cloth = rig.boneClothHost.gameObject
          .AddComponent<MagicaCloth2.MagicaCloth>();
        // Auto-build is off so BuildWhenStarted controls when the build happens.
        rig.Cloth.DisableAutoBuild();
        // The template fills every serialize field first, and the assignments below override
        // selected values.
        var template = Resources.Load<TextAsset>("WearableBoneCloth");
        if (template == null) {
          throw new InvalidOperationException(
            "Missing shipped wearable bone cloth.");
        }
        JsonUtility.FromJsonOverwrite(
          template.text, rig.Cloth.SerializeData);
        var data = rig.Cloth.SerializeData;
        data.clothType = MagicaCloth2.ClothProcess.ClothType.BoneCloth;
        // Only the anchor's simulation bone is listed as a root, though the chain above it is
        // parented towards it as well.
        data.rootBones = new List<Transform> {
          rig.simulationBones[splitNode] };
        data.connectionMode =
          MagicaCloth2.RenderSetupData.BoneConnectionMode.Line;
        data.gravity = 9.81f;
        data.gravityFalloff = 0;
        // Collision radius is the padded radius; for example a 0.02 m radius becomes 0.021 m.
        data.radius.SetValue(CurveCollisionRadius(radius));
        // Damping is per catalog recipe; 0.5 is the default.
        data.damping.SetValue(damping);
        // Without bend restoration a 30 degree angle limit holds the shape.
        if (bendRestoration == 0) {
          data.angleLimitConstraint.useAngleLimit = true;
          data.angleLimitConstraint.limitAngle.SetValue(30);
        }
        // Restoration is on whenever bendRestoration is above 0, and its stiffness is scaled down
        // from the template value: a template stiffness of 0.2 with bendRestoration 0.5 becomes
        // 0.1.
        data.angleRestorationConstraint.gravityFalloff = 1;
        data.angleRestorationConstraint.useAngleRestoration =
          bendRestoration > 0;
        data.angleRestorationConstraint.stiffness.value *= bendRestoration;
        // All wearables of the avatar share this inertia anchor, and anchorInertia 0 makes its
        // motion fully inherited.
        data.inertiaConstraint.anchor = surfaces.Space.InertiaAnchor;
        data.inertiaConstraint.anchorInertia = 0;
        data.inertiaConstraint.localMovementSpeedLimit.SetValue(true, 1.5f);
        data.updateMode = MagicaCloth2.ClothUpdateMode.Unscaled;
        // Culling is off until SetCurvePresentation supplies the real renderers.
        data.cullingSettings.cameraCullingMode = CullingSettings
          .CameraCullingMode.Off;
        data.cullingSettings.cameraCullingMethod =
          CullingSettings.CameraCullingMethod.ManualRenderer;
        data.colliderCollisionConstraint.mode =
          ColliderCollisionConstraint.Mode.Edge;
        // Collision colliders come only from the avatar's shared contact list.
        data.colliderCollisionConstraint.colliderList =
          surfaces.Contacts.ToList();
        // Wind is zero here; LateUpdate applies its own air drag through AddForce.
        data.wind.influence = 0;
        data.wind.movingWind = 0;
        // Bone b corresponds to path index b - 1: pinned path points become Fixed and the rest
        // Move. Bone 0 gets no entry here.
        for (var bone = 1; bone < rig.Bones.Length; bone++) {
          rig.Cloth.GetSerializeData2().boneAttributeDict[
            rig.simulationBones[bone]] = pins.Contains(bone - 1)
              ? MagicaCloth2.VertexAttribute.Fixed
              : MagicaCloth2.VertexAttribute.Move;
        }
        // One driver chain made of every bone except the coincident root.
        rig.CurveDrivers = new[] {
          rig.Bones.Skip(1).ToArray()
        };
        // Places the frames and pins before the first build.
        rig.FollowAttachment();
        // StartCloth normally subscribes SampleSimulation; this factory skips StartCloth, so it
        // subscribes here.
        MagicaManager.afterDelayedDelegate +=
          rig.SampleSimulation;
        rig.QueueClothBuild();
        // Seeds velocity tracking so the first LateUpdate measures no jump from the origin.
        rig.previousPosition = rig.transform.position;
        return rig;
      } catch {
        // ReleaseForRebuild destroys the cloth host and simulation objects that DestroyImmediate
        // of go alone would leave under the simulation space.
        rig.ReleaseForRebuild();
        UnityEngine.Object.DestroyImmediate(go);
        throw;
      }
    }

    /// <summary>
    /// Adopts an already built curve driver as a detail, so it joins this rig's readiness, counts,
    /// clock, culling, resets and release. A child that already has an owner, uses other surfaces,
    /// or is this rig itself is rejected.
    /// </summary>
    internal void OwnCurveDriver(WearableRig child) {
      if (child == null || child == this || child.DetailOwner != null ||
          child.Surfaces != Surfaces) {
        throw new InvalidOperationException(
          "Invalid child bone curve ownership.");
      }
      details.Add(child);
      child.DetailOwner = this;
    }

    /// <summary>
    /// Supplies the rendered skins for a bone curve after creation, records the fit offset, and
    /// turns on camera culling against those renderers.
    /// </summary>
    internal void SetCurvePresentation(
        WizardAppearance owner, SkinnedMeshRenderer[] renderers,
        float maxFitOffset = 0) {
      if (renderers == null || renderers.Length == 0 ||
          renderers.Any(r => r == null)) {
        throw new InvalidOperationException(
          "Invalid curve presentation.");
      }
      appearance = owner;
      Skins = renderers;
      MaxFitOffset = maxFitOffset;
      // Culling must test the visible renderers, not the hidden placeholder skin created with the
      // driver.
      Cloth.SerializeData.cullingSettings.cameraCullingRenderers =
        renderers.Cast<Renderer>().ToList();
      // SetVisibilityCulling also pushes the parameter change to the cloth and to every detail.
      SetVisibilityCulling(true);
    }

    // The bone chains that drive this rig's curves.
    public Transform[][] CurveDrivers {
      get { return curveDrivers; }
      private set { curveDrivers = value; }
    }

    /// <summary>
    /// Builds a cage-simulated curve. supportedStart and supportedEnd index authored path points,
    /// and -1 means no supported range; subdivisions from 1 to 4 densify the path before
    /// simulation.
    /// </summary>
    public static WearableRig CreateCurveDriver(
        Transform parent, Vector3[] path, int[] pins, float radius,
        Material material, WearableSurfaces surfaces,
        int supportedStart = -1, int supportedEnd = -1, Transform attachment = null,
        bool spatialCage = false, MagicaCloth2.MagicaCloth contactSurface = null,
        bool surfaceSeats = false, int subdivisions = 1,
        float bendRestoration = 1, float damping = 0.5f) {
      // Path length 2..64, at least one pin and every pin index inside the path; supportedEnd may
      // be -1 or any index below the path length.
      if (parent == null || surfaces == null || material == null ||
          path == null || path.Length < 2 || path.Length > 64 ||
          pins == null || pins.Length == 0 || pins.Any(p => p < 0 || p >= path.Length) ||
          !float.IsFinite(radius) || radius < 5e-3f || radius > 0.25f ||
          supportedEnd >= path.Length || subdivisions < 1 || subdivisions > 4) {
        throw new InvalidOperationException(
          "Invalid wearable curve driver request.");
      }
      if (!float.IsFinite(bendRestoration) || bendRestoration < 0 ||
          bendRestoration > 1 || !float.IsFinite(damping) || damping < 0 ||
          damping > 1) {
        throw new InvalidOperationException(
          "Invalid wearable curve driver tuning.");
      }
      // Besides the placement rule, a supported range must start at or after index 0 and end at or
      // after its start.
      if (parent != surfaces.Space.Source && !parent.IsChildOf(
            surfaces.Space.Source) ||
          supportedStart < -1 || (supportedStart >= 0 &&
            supportedEnd < supportedStart)) {
        throw new InvalidOperationException(
          "A wearable curve must live below its avatar's shared " +
          "acceleration anchor.");
      }
      // Every point must pass WearableData.Bounded, and consecutive points must be at least 5 mm
      // apart.
      foreach (var (nodePoint, index) in path.Select((p, i) => (p, i))) {
        if (!WearableData.Bounded(nodePoint) || index > 0 &&
            Vector3.Distance(path[index - 1], nodePoint) < 5e-3f) {
          throw new InvalidOperationException(
            "Wearable curve points must be distinct and finite.");
        }
      }
      // Densify the path and pins along a spline through the authored points.
      if (subdivisions > 1) {
        // Samples the spline at i / subdivisions. A 4-point path with subdivisions 3 yields 10
        // points at parameters 0, 1/3, … 3, so each authored point survives at index 3 * k.
        var spline = new WearableCurveSpline(path);
        path = Enumerable.Range(
          0, (path.Length - 1) * subdivisions + 1)
            .Select(i => spline.Evaluate((float)i / subdivisions)).ToArray();
        // Pins and the supported range move to the matching dense indices: pin 2 becomes 6 when
        // subdivisions is 3.
        pins = pins.Select(i => i * subdivisions).ToArray();
        if (supportedStart >= 0) {
          supportedStart *= subdivisions;
          supportedEnd *= subdivisions;
        }
      }
      var go = new GameObject("WearableCurveDriver");
      go.transform.SetParent(parent, false);
      var rig = go.AddComponent<WearableRig>();
      try {
        rig.Surfaces = surfaces;
        rig.Material = MaterialKind.Plush;
        rig.drag = 0.025f;
        // Spatial cages, surface seats and surface contacts use a six-rail
        // cage; other curves use the two-rail cage.
        rig.cageRailCount =
          spatialCage || surfaceSeats || contactSurface != null ? 6 : 2;
        // Rail distance is 90 % of the radius against a contact surface, half the radius for
        // spatial cages or seats, and otherwise a fixed 1 cm.
        rig.cageSectionRadius = contactSurface != null
          ? radius * 0.9f
          : spatialCage || surfaceSeats
            ? radius * 0.5f
            : 0.01f;
        // Only one rail per pinned node is fixed when a contact surface or seats are used together
        // with a supported range.
        rig.pinContactSide = (contactSurface != null || surfaceSeats) &&
          supportedStart >= 0;
        rig.attachment = attachment;
        rig.attachmentBindInverse = attachment != null ?
          WearableFitPose.RelativeMatrix(attachment, go.transform)
            .inverse : Matrix4x4.identity;
        // The simulation path has a coincident root, so pins shift one slot.
        var sourcePoints = new[] { Vector3.zero }.Concat(path).ToArray();
        // Enumerable.Range(-1, n) gives -1, 0, 1, … so each node's parent is the previous node.
        // Resetting index 1 to -1 detaches the chain from the coincident root node 0.
        var parents = Enumerable.Range(-1, sourcePoints.Length).ToArray();
        parents[1] = -1;
        rig.CreateBones(sourcePoints, parents);
        rig.EndBone = sourcePoints.Length - 1;
        // Pins shift up by one for the inserted root, and node 0 is appended as a pin.
        rig.fixedRoots = pins.Select(p => p + 1).Append(0).ToArray();
        rig.pinRestPoints = sourcePoints;
        rig.supportedNodes = new HashSet<int>();
        // Contact surfaces and seats allow 16 cm of cage travel; other curves allow 2 cm.
        rig.supportedTravel = contactSurface != null || surfaceSeats
          ? 0.16f : 0.02f;
        // With supportedStart -1 the loop never runs and every cage vertex has collision turned
        // off. Otherwise nodes start+1 through end+1 are supported, for example 3..5 for authored
        // range 2..4.
        for (var n = supportedStart; n >= 0 && n <= supportedEnd; n++) {
          rig.supportedNodes.Add(n + 1);
        }
        // A placeholder skin whose only role is to carry the material for CreateDrapeCage and to
        // act as the culling renderer.
        var skinObject = new GameObject(
          "WearableCurveSkin", typeof(SkinnedMeshRenderer));
        skinObject.transform.SetParent(go.transform, false);
        rig.generated.Add(skinObject);
        var mesh = new Mesh { name = "Wearable curve driver" };
        // This hidden skin only supplies a material; the cage is the
        // simulated mesh.
        mesh.vertices = new[] {
          Vector3.zero, Vector3.up * 0.01f, Vector3.right * 0.01f };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        rig.ownedMeshes.Add(mesh);
        // All three placeholder vertices follow bone 0 with full weight; forceRenderingOff keeps
        // it from drawing.
        mesh.boneWeights = Enumerable.Repeat(
          new BoneWeight { boneIndex0 = 0, weight0 = 1 }, 3).ToArray();
        mesh.bindposes = new[] { Matrix4x4.identity };
        var skin = skinObject.GetComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.bones = new[] { rig.Bones[0] };
        skin.rootBone = go.transform;
        skin.sharedMaterial = material;
        skin.forceRenderingOff = true;
        rig.Skins = new[] { skin };
        // Root node 1 starts the cloth, and the non-null pins list sends StartCloth down the cage
        // path. With a contact surface the collider list is empty because collision comes from
        // self-collision with that surface.
        rig.StartCloth(new List<int> { 1 }, radius,
          contactSurface != null
            ? new List<ColliderComponent>()
            : surfaces.Contacts.ToList(),
          false,
          pins: pins.Select(p => p + 1).ToList());
        // Self-collision thickness spans from the flat of the rail ring out to the radius: with
        // six rails at 0.9 r it is r - 0.9 r * cos 30° ≈ 0.22 r.
        if (contactSurface != null) {
          var self = rig.Cloth.SerializeData.selfCollisionConstraint;
          self.syncMode =
            MagicaCloth2.SelfCollisionConstraint.SelfCollisionMode.FullMesh;
          self.syncPartner = contactSurface;
          self.surfaceThickness.SetValue(
            radius - rig.cageSectionRadius * Mathf.Cos(Mathf.PI /
              rig.cageRailCount));
        }
        // Replaces StartCloth's material-based damping with the requested value.
        rig.Cloth.SerializeData.damping.SetValue(damping);
        // Cage bending stiffness is bendRestoration directly, where StartCloth turned angle
        // restoration off for cages.
        rig.Cloth.SerializeData.triangleBendingConstraint.stiffness =
          bendRestoration;
        // Curve drivers run without camera culling until a presentation enables it.
        rig.SetVisibilityCulling(false);
        // Keeps only bones that correspond to authored points: with subdivisions 3, bones 1, 4, 7,
        // … of the dense chain.
        rig.CurveDrivers = new[] {
          rig.Bones.Skip(1).Where(
            (bone, index) => index % subdivisions == 0).ToArray()
        };
        return rig;
      } catch {
        // The catch only destroys go. Simulation objects already created under the shared space
        // are not released here, unlike in the bone curve factory.
        UnityEngine.Object.DestroyImmediate(go);
        throw;
      }
    }

    // Maximum distance of a pinned vertex or bone from its pin position.
    public float AttachmentError() {
      // Returns the largest pin drift in world units, starting from 0, so a rig with no pins
      // reports 0.
      var error = 0f;
      // After a cage has been sampled, drift is measured on each pinned rail: the simulated vertex
      // minus its rest position, rotated by the cage frame and scaled into world space.
      if (cageFilter != null && cageVertices.Count > 0) {
        foreach (var (vertex, point) in cagePins) {
          error = Mathf.Max(error,
            transform.TransformVector(
              cageFrame.localRotation * (cageVertices[vertex] - point))
              .magnitude);
        }
      } else {
        // Without a sampled cage, each fixed bone's world position is compared with PinPosition,
        // which includes attachment and animation.
        foreach (var bone in fixedRoots) {
          error = Mathf.Max(error, Vector3.Distance(
            Bones[bone].position, PinPosition(bone)));
        }
      }
      return error;
    }
    /// <summary>
    /// Builds the hidden rail mesh that MeshCloth simulates, sets per-vertex pinning and collision,
    /// and flattens both bone trees so each bone is posed directly from the cage.
    /// </summary>
    private void CreateDrapeCage(
        ClothSerializeData data, List<int> pins) {
      // A hidden mesh cage around the bone chain is simulated as MeshCloth;
      // SampleDrape turns its rails back into bone poses.
      var drape = new GameObject(
        "CageSkin", typeof(MeshFilter), typeof(MeshRenderer));
      generated.Add(drape);
      cageFrame = drape.transform;
      cageFrame.SetParent(simulationRoot, false);
      cageFilter = drape.GetComponent<MeshFilter>();
      var cageRenderer = drape.GetComponent<MeshRenderer>();
      // The cage borrows the placeholder skin's material, so Skins must be assigned before
      // StartCloth calls this.
      cageRenderer.sharedMaterial = Skins[0].sharedMaterial;
      cageRenderer.forceRenderingOff = true;
      // Node 0, the coincident root, gets no rails: six rails over a 10-node tree give 54 rail
      // vertices.
      var count = (Bones.Length - 1) * cageRailCount;
      var vertices = new Vector3[count];
      var uvs = new Vector2[count];
      var triangles = new List<int>();
      var attributes =
        new VertexAttribute[count];
      cageCentres = new Vector3[Bones.Length];
      cageRestFrames = new Quaternion[Bones.Length];
      cageNeighbours = new int[Bones.Length];
      var frames = new Vector3[Bones.Length];
      // Centres come from each bone's current pose relative to the rig, which at this point equals
      // the bone's rest point.
      for (var sourceBone = 1; sourceBone < Bones.Length; sourceBone++) {
        cageCentres[sourceBone] = WearableFitPose.RelativeMatrix(
          Bones[sourceBone], transform).MultiplyPoint3x4(Vector3.zero);
      }
      for (var node = 1; node < Bones.Length; node++) {
        // Graph drivers use cageNext directly. Otherwise the first bone whose parent is this node
        // counts as the child, so a branching node follows its lowest-indexed child.
        var child = cageNext != null ? cageNext[node] : -1;
        if (cageNext == null) {
          for (var next = 1; next < Bones.Length; next++) {
            if (boneParents[next] == node) {
              child = next;
              break;
            }
          }
        }
        // At a chain end there is no child, so direction continues the last segment by pointing
        // away from the parent.
        var neighbour = child >= 0 ? child : boneParents[node];
        cageNeighbours[node] = neighbour;
        var direction = (child >= 0
          ? cageCentres[child] - cageCentres[node]
          : cageCentres[node] - cageCentres[neighbour]).normalized;
        // Up is the parent's up projected onto the plane across this node's direction, which keeps
        // rails from twisting along the chain. Node 0 has no frame, so direct children of it and
        // chain roots start from zero.
        var up = boneParents[node] > 0 ? Vector3.ProjectOnPlane(
          frames[boneParents[node]], direction).normalized : Vector3.zero;
        // A missing or nearly parallel up falls back to direction × world up, or direction ×
        // forward when the chain runs within about 25° of vertical.
        if (up.sqrMagnitude < 0.1f) {
          up = Vector3.Cross(direction, Mathf.Abs(
            Vector3.Dot(direction, Vector3.up)) > 0.9f ? Vector3.forward :
            Vector3.up).normalized;
        }
        frames[node] = up;
        cageRestFrames[node] = Quaternion.LookRotation(direction, up);
        var first = (node - 1) * cageRailCount;
        var right = Vector3.Cross(direction, up);
        // For pinned contact sides, the rail chosen is the one whose outward normal best matches
        // the horizontal vector from the node centre towards the rig's vertical axis.
        var contactRail = 0;
        var facing = float.NegativeInfinity;
        // For a centre at (0.1, y, 0) this is (-1, 0, 0).
        var awayFromBody = new Vector3(
          -cageCentres[node].x, 0, -cageCentres[node].z).normalized;
        if (pinContactSide) {
          // Rail normals go round the ring from -up: rail 0 points along -up and rail
          // cageRailCount/2 along +up, which SampleDrape relies on to rebuild up.
          for (var rail = 0; rail < cageRailCount; rail++) {
            var turn = rail * Mathf.PI * 2 /
              cageRailCount;
            var normal = -up * Mathf.Cos(turn) + right * Mathf.Sin(turn);
            var score = Vector3.Dot(normal, awayFromBody);
            if (score > facing) {
              facing = score;
              contactRail = rail;
            }
          }
        }
        for (var rail = 0; rail < cageRailCount; rail++) {
          var radians = rail * Mathf.PI * 2 / cageRailCount;
          // Two rails lie below and above the centre; more rails form a ring.
          var normal = cageRailCount == 2
            ? up * (rail == 0 ? -1 : 1)
            : -up * Mathf.Cos(radians) + right * Mathf.Sin(radians);
          // Rail radius is the node's own radius for graphs and cageSectionRadius otherwise.
          vertices[first + rail] = cageCentres[node] + normal *
            (cageNodeRadii != null ? cageNodeRadii[node] : cageSectionRadius);
          // U spans 0..1 across the rails and V is the node index, so the cage has UVs for
          // MeshCloth.
          uvs[first + rail] = new Vector2(
            (float)rail / (cageRailCount - 1), node);
          // With a contact side only the rail facing the body is pinned.
          var fixedNode = pins.Contains(node) &&
            (!pinContactSide || rail == contactRail);
          // Pinned rails become Fixed and all others Move.
          attributes[first + rail] = fixedNode
            ? MagicaCloth2.VertexAttribute.Fixed
            : MagicaCloth2.VertexAttribute.Move;
          // Pinned rails are recorded with their rest positions for AttachmentError.
          if (fixedNode) {
            cagePins.Add((first + rail, vertices[first + rail]));
          }
          // Unsupported nodes do not collide.
          attributes[first + rail].SetFlag(
            CollisionOffFlag, !supportedNodes.Contains(node));
        }
        // Segments are skinned between a node and its parent only when the parent is a real node;
        // children of the coincident root and chain roots start a new strip.
        if (boneParents[node] > 0) {
          // Two rails need a single quad per segment.
          var previous = (boneParents[node] - 1) * cageRailCount;
          for (var rail = 0; rail < (cageRailCount == 2
            ? 1 : cageRailCount); rail++) {
            // With six rails, rail 5 connects back to rail 0, closing the tube; with two rails
            // only rail 0 to 1 is stitched.
            var nextRail = (rail + 1) % cageRailCount;
            triangles.AddRange(new[] {
              previous + rail, first + rail, previous + nextRail,
              previous + nextRail, first + rail, first + nextRail });
          }
        }
      }
      // Graph cages add solid cross-sections and end caps after the rail vertices, so rail
      // indexing stays (node - 1) * cageRailCount + rail.
      if (cageNodeRadii != null) {
        var vertexList = vertices.ToList();
        var uvList = uvs.ToList();
        var attributeList = attributes.ToList();
        for (var node = 1; node < Bones.Length; node++) {
          // A centre vertex per node fans triangles to its ring, which keeps the hexagon from
          // collapsing. It collides only on supported nodes.
          var centre = vertexList.Count;
          var previous = (node - 1) * cageRailCount;
          vertexList.Add(cageCentres[node]);
          uvList.Add(Vector2.zero);
          var centreAttribute = VertexAttribute.Move;
          centreAttribute.SetFlag(CollisionOffFlag,
            !supportedNodes.Contains(node));
          attributeList.Add(centreAttribute);
          for (var rail = 0; rail < cageRailCount; rail++) {
            triangles.AddRange(new[] {
              centre, previous + rail,
              previous + (rail + 1) % cageRailCount });
          }
        }
        // Caps close path starts (parent -1) and path ends (cageNext -1).
        for (var node = 1; node < Bones.Length; node++) {
          if (boneParents[node] < 0 || cageNext[node] < 0) {
            var first = (node - 1) * cageRailCount;
            var capCentre = vertexList.Count;
            // The cap bulges forward at path ends and backward at path roots.
            var forward = cageRestFrames[node] * Vector3.forward *
              (boneParents[node] < 0 ? -1 : 1);
            // capRadius is the ring's inscribed radius: a 0.023 rail radius with six rails gives
            // 0.02.
            var capRadius = cageNodeRadii[node] *
              Mathf.Cos(Mathf.PI / cageRailCount);
            for (var rail = 0; rail < cageRailCount; rail++) {
              // An intermediate ring pulled in to √½ of the rail offset and pushed out by √½ of
              // capRadius approximates a rounded dome before the tip vertex.
              vertexList.Add(cageCentres[node] + (vertices[first + rail] -
                  cageCentres[node]) * Mathf.Sqrt(.5f) + forward *
                (capRadius * Mathf.Sqrt(.5f)));
              uvList.Add(Vector2.zero);
              attributeList.Add(VertexAttribute.Move);
            }
            var cap = vertexList.Count;
            vertexList.Add(cageCentres[node] + forward * capRadius);
            uvList.Add(Vector2.zero);
            attributeList.Add(VertexAttribute.Move);
            for (var rail = 0; rail < cageRailCount; rail++) {
              var nextRail = (rail + 1) % cageRailCount;
              var quad = new[] {
                first + rail, capCentre + rail, first + nextRail,
                first + nextRail, capCentre + rail, capCentre + nextRail,
                capCentre + rail, cap, capCentre + nextRail };
              // Root caps face the other way, so each triangle's winding is swapped to keep
              // normals outward.
              if (boneParents[node] < 0) {
                for (var triangle = 0;
                     triangle < quad.Length; triangle += 3) {
                  (quad[triangle + 1], quad[triangle + 2]) =
                    (quad[triangle + 2], quad[triangle + 1]);
                }
              }
              triangles.AddRange(quad);
            }
          }
        }
        // The extended arrays replace the rail-only ones, so the mesh and attribute list include
        // the graph extras.
        vertices = vertexList.ToArray();
        uvs = uvList.ToArray();
        attributes = attributeList.ToArray();
      }
      var cageMesh = new Mesh { name = "Wearable cage" };
      cageMesh.vertices = vertices;
      cageMesh.uv = uvs;
      cageMesh.triangles = triangles.ToArray();
      cageMesh.RecalculateNormals();
      cageMesh.RecalculateBounds();
      cageFilter.sharedMesh = cageMesh;
      ownedMeshes.Add(cageMesh);
      // Reused buffer for sampling the simulated cage.
      cageVertices.Capacity = vertices.Length;
      // Bones become flat children of the rig; SampleDrape poses them.
      for (var sourceBone = 1; sourceBone < Bones.Length; sourceBone++) {
        // Bones leave their chain hierarchy and become direct children at their rest centres with
        // identity rotation; SampleDrape then sets every pose in one flat space.
        Bones[sourceBone].SetParent(transform, false);
        Bones[sourceBone].SetLocalPositionAndRotation(
          cageCentres[sourceBone], Quaternion.identity);
        simulationBones[sourceBone].SetParent(simulationRoot, false);
        simulationBones[sourceBone].SetLocalPositionAndRotation(
          cageCentres[sourceBone], Quaternion.identity);
      }
      // Rest poses are recaptured for the flattened layout; RestoreRest would otherwise rebuild
      // the old hierarchy offsets.
      restPositions = Array.ConvertAll(Bones, b => b.localPosition);
      restRotations = Array.ConvertAll(Bones, b => b.localRotation);
      // The cage is simulated as MeshCloth from its hidden renderer, replacing the BoneCloth type
      // StartCloth set first.
      data.clothType = MagicaCloth2.ClothProcess.ClothType.MeshCloth;
      data.sourceRenderers = new List<Renderer> { cageRenderer };
      // Each cage vertex may move at most supportedTravel from its rest position.
      data.motionConstraint.useMaxDistance = true;
      data.motionConstraint.maxDistance.SetValue(supportedTravel);
      // The attribute array follows mesh vertex order, including the appended graph vertices.
      Cloth.GetSerializeData2().vertexAttributeList =
        new List<MagicaCloth2.VertexAttribute[]> { attributes };
    }

    /// <summary>
    /// Rebuilds simulation bone poses from the simulated cage; SampleSimulation then copies them
    /// onto the rendered bones.
    /// </summary>
    private void SampleDrape() {
      if (!Ready || Culled || cageFilter == null || !isActiveAndEnabled) {
        return;
      }
      using var hitch = Hitches.Measure("Alichie 91b claw Parasite world sample");
      // Reads the cage mesh vertices into the reused buffer.
      cageFilter.sharedMesh.GetVertices(cageVertices);
      // A node's centre is the mean of its rails only; graph centre and cap vertices come after
      // all rails and are ignored.
      for (var b = 1; b < Bones.Length; b++) {
        var centre = Vector3.zero;
        for (var rail = 0; rail < cageRailCount; rail++) {
          centre += cageVertices[(b - 1) * cageRailCount + rail];
        }
        cageCentres[b] = centre / cageRailCount;
      }
      for (var n = 1; n < Bones.Length; n++) {
        var next = cageNeighbours[n];
        // Direction follows the same rule as at build time: towards the child, or from the parent
        // through the node at a chain end.
        var direction = boneParents[n] == next
          ? cageCentres[n] - cageCentres[next]
          : cageCentres[next] - cageCentres[n];
        // Rail cageRailCount/2 minus rail 0 points along up at rest for both two and six rails.
        var up = cageVertices[(n - 1) * cageRailCount +
          cageRailCount / 2] - cageVertices[(n - 1) * cageRailCount];
        // A collapsed segment or section leaves the bone at its previous pose instead of producing
        // an undefined rotation.
        if (direction.sqrMagnitude < 1e-06f || up.sqrMagnitude < 1e-06f) {
          continue;
        }
        // Current frame times the inverse rest frame gives rotation relative to rest, which
        // matches the identity rest rotation of the flattened bones.
        var rotation = Quaternion.LookRotation(direction, up) *
          Quaternion.Inverse(cageRestFrames[n]);
        // Pins without a contact side keep identity rotation, so fully pinned ends do not twist.
        if (!pinContactSide && Array.IndexOf(fixedRoots, n) >= 0) {
          rotation = Quaternion.identity;
        }
        // Centres in cage space are carried into simulationRoot space through the cage frame's
        // local pose, which FollowAttachment sets.
        simulationBones[n].SetLocalPositionAndRotation(
          cageFrame.localRotation * cageCentres[n] +
          cageFrame.localPosition, cageFrame.localRotation * rotation);
      }
    }

    // Builds a branching graph of curves simulated as one cage.
    public static WearableRig CreateGraphDriver(
        Transform parent, Vector3[][] paths, float[][] radii, int[] parents,
        int[] parentNodes, int[] seats, Material material,
        WearableSurfaces surfaces, MagicaCloth2.MagicaCloth contactSurface,
        Transform attachment = null, bool capsuleContacts = false) {
      // At most 12 paths; radii, parents and parentNodes need one entry per path. A contact
      // surface is required unless capsule contacts are used.
      if (parent == null || surfaces == null || material == null ||
          !capsuleContacts && contactSurface == null ||
          paths == null || paths.Length == 0 || paths.Length > 12 ||
          radii == null || radii.Length != paths.Length ||
          parents == null || parents.Length != paths.Length ||
          parentNodes == null || parentNodes.Length != paths.Length) {
        throw new InvalidOperationException(
          "Invalid wearable graph driver request.");
      }
      // Seats index path 0, must be distinct and non-empty, and path 0 must be the root path
      // (parent -1).
      if (parent != surfaces.Space.Source && !parent.IsChildOf(
            surfaces.Space.Source) ||
          seats == null || seats.Length == 0 ||
          paths[0] == null || seats.Any(s => s < 0 || s >= paths[0].Length) ||
          seats.Distinct().Count() != seats.Length || parents[0] != -1) {
        throw new InvalidOperationException(
          "A wearable graph must live below its avatar's shared " +
          "acceleration anchor and start at a mounted root.");
      }
      // Index 0 of every list is the coincident root; real nodes start at 1.
      var nodes = new List<Vector3> { Vector3.zero };
      var simulationParents = new List<int> { -1 };
      var graphRadii = new List<float> { 0 };
      var seatParents = new List<int> { -1 };
      var starts = new int[paths.Length];
      for (var child = 0; child < paths.Length; child++) {
        // Each path holds 2..64 points with one radius per point. Its parent must be an earlier
        // path, and its parent node must exist in that path, so the graph cannot loop.
        if (paths[child] == null || paths[child].Length < 2 ||
            paths[child].Length > 64 || radii[child] == null ||
            radii[child].Length != paths[child].Length ||
            parents[child] >= child || parents[child] < -1 ||
            child > 0 && (parents[child] < 0 || parentNodes[child] < 0 ||
              parentNodes[child] >= paths[parents[child]].Length)) {
          throw new InvalidOperationException(
            "Invalid wearable graph path topology.");
        }
        // starts[child] is the global index of the path's first node; path 0 starts at 1.
        starts[child] = nodes.Count;
        for (var node = 0; node < paths[child].Length; node++) {
          if (!WearableData.Bounded(paths[child][node]) ||
              !float.IsFinite(radii[child][node]) ||
              radii[child][node] < 5e-3f || radii[child][node] > 0.25f) {
            throw new InvalidOperationException(
              "Wearable graph points must be bounded and positive.");
          }
          if (node > 0 && Vector3.Distance(
                paths[child][node - 1], paths[child][node]) < 5e-3f) {
            throw new InvalidOperationException(
              "Wearable graph points must be distinct.");
          }
          nodes.Add(paths[child][node]);
          // Divides by cos 30° so the flat faces of the six-rail ring sit at the authored radius:
          // 0.02 becomes about 0.0231.
          graphRadii.Add(radii[child][node] / Mathf.Cos(Mathf.PI * 30 / 180));
          // A path's first node hangs from its parent path's node starts[parent] + parentNode;
          // later nodes hang from the previous global node. The root path's first node has parent
          // -1.
          simulationParents.Add(node > 0 ? nodes.Count - 2 :
            parents[child] < 0 ? -1 : starts[parents[child]] +
              parentNodes[child]);
          // After the Add, nodes.Count equals the next node's index, so cageNext chains along the
          // path and ends with -1.
          seatParents.Add(node < paths[child].Length - 1 ? nodes.Count : -1);
        }
      }
      // Up to 128 real nodes plus the coincident root.
      if (nodes.Count > 129) {
        throw new InvalidOperationException(
          "Wearable graph particle budget exceeded.");
      }
      var go = new GameObject("WearableGraphDriver");
      go.transform.SetParent(parent, false);
      var rig = go.AddComponent<WearableRig>();
      try {
        rig.Surfaces = surfaces;
        rig.Material = MaterialKind.Plush;
        rig.drag = 0.025f;
        // Graphs always use six rails with per-node radii and fix only the rail facing the rig's
        // vertical axis.
        rig.cageRailCount = 6;
        rig.cageNodeRadii = graphRadii.ToArray();
        rig.cageNext = seatParents.ToArray();
        rig.pinContactSide = true;
        rig.attachment = attachment;
        rig.attachmentBindInverse = attachment != null ?
          WearableFitPose.RelativeMatrix(attachment, go.transform)
            .inverse : Matrix4x4.identity;
        rig.CreateBones(nodes.ToArray(), simulationParents.ToArray());
        rig.EndBone = nodes.Count - 1;
        // Seats become pins on path 0 (offset by starts[0]), with node 0 appended.
        rig.fixedRoots = seats.Select(s => starts[0] + s).Append(0).ToArray();
        rig.pinRestPoints = nodes.ToArray();
        // Supported nodes span from the lowest to the highest seat: seats {2, 5} give global nodes
        // 3..6.
        rig.supportedNodes = new HashSet<int>(
          Enumerable.Range(starts[0] + seats.Min(), seats.Max() -
            seats.Min() + 1));
        rig.supportedTravel = 0.16f;
        var skinObject = new GameObject(
          "WearableGraphSkin", typeof(SkinnedMeshRenderer));
        skinObject.transform.SetParent(go.transform, false);
        rig.generated.Add(skinObject);
        var mesh = new Mesh { name = "Wearable graph cage" };
        // This hidden skin only supplies a material; the cage is the
        // simulated mesh.
        mesh.vertices = new[] {
          Vector3.zero, Vector3.up * 0.01f, Vector3.right * 0.01f };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        rig.ownedMeshes.Add(mesh);
        mesh.boneWeights = Enumerable.Repeat(
          new BoneWeight { boneIndex0 = 0, weight0 = 1 }, 3).ToArray();
        mesh.bindposes = new[] { Matrix4x4.identity };
        var skin = skinObject.GetComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.bones = new[] { rig.Bones[0] };
        skin.rootBone = go.transform;
        skin.sharedMaterial = material;
        skin.forceRenderingOff = true;
        rig.Skins = new[] { skin };
        // The pins list routes StartCloth to the cage path. With cageSectionRadius still 0.01 and
        // a requested 0.01, the particle radius comes to about 0.0052.
        rig.StartCloth(new List<int> { 1 }, radius: 0.01f,
          contacts: capsuleContacts ? surfaces.Contacts.ToList() :
            new List<ColliderComponent>(), panel: false,
          pins: seats.Select(s => starts[0] + s).ToList());
        // Without capsule contacts, collision comes only from full-mesh self-collision with the
        // contact surface at 4 mm thickness.
        if (!capsuleContacts) {
          var self = rig.Cloth.SerializeData.selfCollisionConstraint;
          self.syncMode =
            MagicaCloth2.SelfCollisionConstraint.SelfCollisionMode.FullMesh;
          self.syncPartner = contactSurface;
          self.surfaceThickness.SetValue(0.004f);
        }
        rig.Cloth.SerializeData.damping.SetValue(0.5f);
        rig.SetVisibilityCulling(false);
        // One driver chain per path, taken from its slice of the global bone list.
        rig.CurveDrivers = paths.Select(
          (path, child) => rig.Bones.Skip(starts[child])
            .Take(path.Length).ToArray()).ToArray();
        return rig;
      } catch {
        UnityEngine.Object.DestroyImmediate(go);
        throw;
      }
    }

    // Makes a pinned node follow a weighted blend of up to four animated
    // bones, keeping its rest offset in each bone's frame.
    public void BindPinAnimation(
        int index, Transform[] bones, float[] weights) {
      // Only bone curve drivers have a boneInputFrame, and they must not use an attachment. The
      // node must be a pin other than 0, and weights must be finite, non-negative and sum to 1
      // within 1e-5.
      if (boneInputFrame == null || attachment != null || index <= 0 ||
          !fixedRoots.Contains(index) || bones == null || weights == null ||
          bones.Length == 0 || bones.Length > 4 ||
          bones.Length != weights.Length ||
          bones.Any(b => b == null || b.root != transform.root) ||
          weights.Any(w => !float.IsFinite(w) || w < 0) ||
          Mathf.Abs(weights.Sum() - 1) > 1e-05f) {
        throw new InvalidOperationException(
          "Invalid wearable curve animation binding.");
      }
      // The rest point is stored in each bone's frame, so the pin keeps its rest offset as each
      // bone moves.
      var local = pinRestPoints[index];
      animatedPins[index] = new AnimatedPin {
        bones = (Transform[])bones.Clone(),
        weights = (float[])weights.Clone(),
        localPoints = bones.Select(bone =>
          WearableFitPose.RelativeMatrix(transform, bone)
            .MultiplyPoint3x4(local)).ToArray()
      };
      // Depth counts steps to a root, so a pin whose ancestor is also animated is placed after it.
      animatedPinOrder = animatedPins.Keys.OrderBy(node => {
        var depth = 0;
        for (var parent = node; parent >= 0; parent = boneParents[parent]) {
          depth++;
        }
        return depth;
      }).ThenBy(i => i).ToArray();
    }

    /// <summary>
    /// Weighted sum of each bone's stored point carried back into rig space. The weights sum to 1,
    /// so equal weights on two bones give the midpoint.
    /// </summary>
    private Vector3 AnimatedPinPoint(int index) {
      var pin = animatedPins[index];
      var point = Vector3.zero;
      for (var i = 0; i < pin.bones.Length; i++) {
        point += WearableFitPose.RelativeMatrix(
          pin.bones[i], transform).MultiplyPoint3x4(pin.localPoints[i]) *
            pin.weights[i];
      }
      return point;
    }

    /// <summary>
    /// Writes world positions directly, so the order matters: moving a parent moves the children
    /// placed after it.
    /// </summary>
    private void SamplePinAnimation() {
      foreach (var index in animatedPinOrder) {
        simulationBones[index].position =
          simulationRoot.TransformPoint(AnimatedPinPoint(index));
      }
    }

    // A ribbon is simulated as three parallel rows of bones along its path;
    // its meshes are weighted between neighbouring rows and segments.
    private void InstallRibbon(WearableRecipe recipe) {
      // Makes FollowAttachment reset all simulation bones every frame before pinning.
      ribbonAnimationPose = true;
      var path = recipe.path;
      var rows = path.Length;
      // Every row is offset along x; the normals array is constant.
      var normals = Enumerable.Repeat(Vector3.right, rows).ToArray();
      var nodes = new Vector3[rows * 3];
      var parents = new int[nodes.Length];
      var roots = new List<int>();
      for (var row = 0; row < 3; row++) {
        roots.Add(row * rows);
        for (var node = 0; node < rows; node++) {
          var index = row * rows + node;
          // (row / 2f * 2 - 1) gives -1, 0, 1 for rows 0..2, placing the rows at -radius, the path
          // and +radius.
          nodes[index] = path[node] + normals[node] *
            ((row / 2f * 2 - 1) * recipe.radius);
          // Each row is its own chain; its first node is a root.
          parents[index] = node == 0 ? -1 : index - 1;
        }
      }
      // Ribbons have no coincident root; bone 0 is the first node of row 0.
      CreateBones(nodes, parents);
      // The first supported nodes of every row stay fixed.
      fixedRoots = roots
        .SelectMany(r => Enumerable.Range(r, recipe.ribbonSupportedRows))
        .ToArray();
      pinRestPoints = nodes;
      // End bone is the last node of the middle row.
      EndBone = rows * 2 - 1;
      drag = 0.08f;
      var parts = new List<SkinnedMeshRenderer>();
      foreach (var filter in
          recipe.GetComponentsInChildren<MeshFilter>()) {
        // Binding with rigid 0 and an identity fit gives positions and normals; the weights are
        // replaced below.
        var skin = Bind(filter, nodes, nodes, parents, 0, p => p, null, "");
        if (skin == null) {
          continue;
        }
        // Each vertex finds its nearest path segment in the y–z plane, because x is zeroed on both
        // vectors. amount is its position along that segment.
        var pairWeights = skin.sharedMesh.vertices.Select(p => {
          var segment = 0;
          var amount = 0f;
          var distance = float.PositiveInfinity;
          for (var node = 0; node < rows - 1; node++) {
            var edge = path[node + 1] - path[node];
            var to = p - path[node];
            edge.x = to.x = 0;
            var t = Mathf.Clamp01(Vector3.Dot(to, edge) /
              edge.sqrMagnitude);
            var closest = to - edge * t;
            var sqr = closest.sqrMagnitude;
            // The negated comparison also accepts a NaN distance.
            if (!(sqr >= distance)) {
              distance = sqr;
              segment = node;
              amount = t;
            }
          }
          var nearest = Vector3.Lerp(
            path[segment], path[segment + 1], amount);
          var along = Vector3.Lerp(
            normals[segment], normals[segment + 1], amount).normalized;
          // Signed offset across the ribbon in radius units: at x = +0.5 r this is 0.5.
          var signedSpan = Vector3.Dot(p - nearest, along) / recipe.radius;
          // span maps -1..1 to 0..2; 0.5 becomes 1.5, so startRow 1 with rowAmount 0.5 blends the
          // middle and +r rows. At x = +r, span 2 is clamped to startRow 1 with rowAmount 1.
          var span = Mathf.Clamp01((signedSpan + 1) * 0.5f) * 2f;
          var startRow = Mathf.Min(1, Mathf.FloorToInt(span));
          var rowAmount = span - startRow;
          var first = startRow * rows + segment;
          var second = first + rows;
          // Bilinear weights over two rows and two neighbouring nodes, summing to 1.
          return new BoneWeight {
            boneIndex0 = first, weight0 =
              (1 - rowAmount) * (1 - amount),
            boneIndex1 = first + 1, weight1 =
              (1 - rowAmount) * amount,
            boneIndex2 = second, weight2 =
              rowAmount * (1 - amount),
            boneIndex3 = second + 1, weight3 =
              rowAmount * amount };
        }).ToArray();
        skin.sharedMesh.boneWeights = pairWeights;
        parts.Add(skin);
      }
      Skins = parts.ToArray();
      // Every row root starts the cloth and plain BoneCloth is used, because pins is null.
      StartCloth(roots, recipe.contactPadding, Surfaces.Contacts.ToList(),
        true, null);
      // StartCloth fixed only the row roots; this also fixes the next supported nodes of each row.
      foreach (var index in fixedRoots) {
        Cloth.GetSerializeData2().boneAttributeDict[
          simulationBones[index]] = MagicaCloth2.VertexAttribute.Fixed;
      }
      // Ribbon shape is held by its three rows, with restoration off but the 75° angle limit from
      // StartCloth left on.
      Cloth.SerializeData.angleRestorationConstraint
        .useAngleRestoration = false;
      Cloth.SerializeData.damping.SetValue(0.5f);
      Cloth.SerializeData.inertiaConstraint.localMovementSpeedLimit
        .SetValue(true, 1.5f);
    }

    // The prototype runs only after an explicit opt-in.
    public static bool PrototypeEnabled {
      // True when the environment variable is "1", the command-line flag is present, or the
      // developer file check passed at type load.
      get {
        return (Environment.GetEnvironmentVariable("WOVENTALK_PROTOTYPE") ==
             "1" ||
           Array.IndexOf(Environment.GetCommandLineArgs(),
             "-WovenTalkPrototype") >= 0 || developerOptIn);
      }
    }

    public WearableRig DetailOwner {
      get { return detailOwner; }
      private set { detailOwner = value; }
    }

    public int SolverCount {
      get {
        // Counts this rig plus every detail, recursively.
        return 1 + details.Sum(d => d.SolverCount);
      }
    }

    /// <summary>
    /// A rig is ready only once its own build and every detail's build have succeeded.
    /// </summary>
    public bool Ready => ready && details.All(d => d.Ready);
    public bool Failed => failed || details.Any(d => d.Failed);
    // Holds a live cloth that has not been released for a rebuild.
    public bool BoundCloth => !released && Cloth != null;
    public bool Culled {
      get {
        // Reports culling only for a ready rig whose cloth process says the camera cannot see it.
        return Ready && Cloth != null &&
          Cloth.Process.IsCameraCullingInvisible();
      }
    }

    public int ParticleCount {
      get {
        // Uses the solver's particle count once built, and the bone count before that, then adds
        // every detail's count.
        return (ready && Cloth != null
          ? MagicaManager.Team.GetTeamDataRef(
            Cloth.Process.TeamId).particleChunk.dataLength :
          Bones.Length) + details.Sum(d => d.ParticleCount);
      }
    }

    /// <summary>
    /// Authored distance from a node to its parent at creation; 0 for roots.
    /// </summary>
    public float RestLength(int index) {
      return restLengths[index];
    }

    public float WorldRestLength(int index) {
      // Rest edge scaled into world units by the rig transform.
      return transform.TransformVector(restEdges[index]).magnitude;
    }

    // Authored parent index of a bone.
    public int ParentIndex(int index) {
      return boneParents[index];
    }

    public int EndBone { get; private set; }
    public Transform[] Bones { get; private set; } =
      Array.Empty<Transform>();
    public WearableSimulationSpace SimulationSpace { get; private set; }
    public SkinnedMeshRenderer[] Skins { get; private set; } =
      Array.Empty<SkinnedMeshRenderer>();
    public MagicaCloth2.MagicaCloth Cloth { get; private set; }
    public float MaxFitOffset { get; private set; }

    /// <summary>
    /// True whenever any attachment frame is bound.
    /// </summary>
    public bool MountedOnHelmet => attachment != null;
    public bool Paused { get; set; }
    public int ResetCount { get; private set; }
    public Vector3 RelativeAir { get; private set; }
    public Vector3 AmbientWind { get; set; }
    // Replaces the velocity derived from transform movement when set.
    public Vector3? VelocityOverride { get; set; }
    public MaterialKind Material { get; private set; }
    public WearableSurfaces Surfaces { get; private set; }

    public WearablePart PartFor(SkinnedMeshRenderer skin) {
      return skinParts.TryGetValue(
        skin, out var part) ? part : null;
    }

    internal Transform AttachmentFrame => attachment;

    /// <summary>
    /// Binds a frame for pins to follow after creation. The frame must be inside the simulation
    /// space's source but outside this rig, the rig needs pins, and it may not already have an
    /// attachment or animated pins.
    /// </summary>
    internal void BindAttachmentFrame(Transform frame) {
      if (frame == null || SimulationSpace == null ||
          !frame.IsChildOf(SimulationSpace.Source) ||
          frame.IsChildOf(transform) || attachment != null ||
          animatedPins.Count > 0 || fixedRoots.Length == 0) {
        throw new InvalidOperationException(
          "Invalid wearable simulation attachment binding.");
      }
      attachment = frame;
      attachmentBindInverse = WearableFitPose.RelativeMatrix(
        frame, transform).inverse;
    }

    public IReadOnlyList<int> Pins => fixedRoots;
    /// <summary>
    /// Checks animated pins first, then bone curve frames, then the cage frame, and finally the
    /// attachment delta, so each rig kind reports the pose that FollowAttachment gives it.
    /// </summary>
    public Vector3 PinPosition(int index) {
      if (animatedPins.ContainsKey(index)) {
        return transform.TransformPoint(AnimatedPinPoint(index));
      }
      if (boneOutputFrame != null) {
        return boneOutputFrame.TransformPoint(pinRestPoints[index]);
      }
      if (cageFrame != null) {
        return transform.TransformPoint(
          cageFrame.localRotation * pinRestPoints[index] +
          cageFrame.localPosition);
      }
      var inverse = attachment != null
        ? WearableFitPose.RelativeMatrix(attachment, transform) *
          attachmentBindInverse
        : Matrix4x4.identity;
      return transform.TransformPoint(
        inverse.MultiplyPoint3x4(pinRestPoints[index]));
    }

    /// <summary>
    /// Installs the cloth rig for a recipe-bearing object. It returns true if a rig is already
    /// present, and false with a warning, after releasing the partial rig, on any error.
    /// </summary>
    public static bool TryInstall(
        Transform scarf, Transform body, Transform head, Transform headwear,
        WizardAppearance owner) {
      using var hitch = Hitches.Measure(
        "Alichie be9 grate stepson: wearable setup");
      if (scarf == null || !Application.isPlaying) {
        return false;
      }
      if (scarf.GetComponent<WearableRig>() != null) {
        return true;
      }
      var recipe = scarf.GetComponent<WearableRecipe>();
      if (recipe == null) {
        return false;
      }
      WearableRig rig = null;
      try {
        // The component is added before validation so the catch can restore the source motion it
        // disabled.
        rig = scarf.gameObject.AddComponent<WearableRig>();
        rig.DisableSourceMotion();
        recipe.Validate();
        rig.appearance = owner;
        rig.Material = recipe.material == WearablePart.StrandMaterial.Woven
          ? MaterialKind.Woven : MaterialKind.Plush;
        rig.Surfaces = owner != null ? owner.Wardrobe.Surfaces : null;
        if (rig.Surfaces == null) {
          throw new InvalidOperationException(
            "A live wardrobe surface cache is required to install wearables.");
        }
        // Ribbons take their own path and skip neck fitting and the chain setup below.
        if (recipe.IsRibbon) {
          rig.InstallRibbon(recipe);
          return true;
        }
        var path = recipe.path;
        var drape = recipe.shoulderDrape;
        var flatten = !drape && !recipe.attachmentOnly;
        var thickness = recipe.radius + recipe.contactPadding;
        var frontY = drape ? path[recipe.shoulderPins[0]].y : path[0].y;
        // Attachment-only pieces are not fitted to the neck.
        var neck = recipe.attachmentOnly ? null :
          new WearableNeckEnvelope(body, head, headwear, scarf,
            rig.Surfaces, frontY, false);
        // Thinner pieces get more drag: a Woven piece at 0.07 m thickness gets 0.08 × 1.5 = 0.12.
        rig.drag = (rig.Material == MaterialKind.Woven ? 0.08f :
          0.025f) * (0.105f / thickness);
        var nodes = new List<Vector3> { Vector3.zero };
        var fitted = new List<Vector3> { Vector3.zero };
        var parents = new List<int> { -1 };
        var roots = new List<int>();
        var pins = new List<int>();
        var bendEdges = new List<int>();
        rig.supportedNodes = new HashSet<int>();
        rig.supportedTravel = recipe.supportedTravel;
        // Last node index of the front and back chains; rigid ends and loose details hang from
        // these.
        int frontEnd = 0, backEnd = 0;

        // Moves a point onto the neck envelope.
        Vector3 Fit(Vector3 p) {
          if (neck == null) {
            return p;
          }
          return neck.Fit(p, drape ? new Vector2(p.x, p.z).magnitude :
            recipe.wrapRadius, WearableCageSection.SupportRadius(thickness));
        }

        // Appends one chain, subdividing each segment by the wearable's
        // thickness, and records its roots, edges, pins and end node.
        void AppendFitPath(Vector3[] points, Vector3[] targets,
            bool[] pinned, List<int> edges, bool front,
            int supportedSegments = 0) {
          // previous starts at -1, so the first node of each appended chain becomes a root rather
          // than hanging from node 0.
          var previous = -1;
          for (var point = 0; point < points.Length; point++) {
            var last = point == points.Length - 1;
            // Each segment is split by thickness, with at least 0.1 m per step: a 0.35 m segment
            // at 5 cm thickness gives 3 steps. Attachment-only pieces and the last point are not
            // split.
            var steps = recipe.attachmentOnly || last ? 1 :
              Mathf.Max(1, Mathf.FloorToInt(Vector3.Distance(
                targets[point], targets[point + 1]) /
                Mathf.Max(0.1f, thickness)));
            for (var step = 0; step < steps; step++) {
              var index = nodes.Count;
              var amount = (float)step / steps;
              var node = last ? points[point] :
                Vector3.Lerp(points[point], points[point + 1], amount);
              nodes.Add(node);
              // Nodes within supportedSegments are fitted to the neck individually; later nodes
              // interpolate between the given targets.
              fitted.Add(point < supportedSegments ? Fit(node) :
                last ? targets[point] :
                Vector3.Lerp(targets[point], targets[point + 1], amount));
              parents.Add(previous);
              if (previous < 0) {
                roots.Add(index);
              } else {
                edges.Add(index);
              }
              // Only the first node of a pinned point becomes a pin, not its interpolated steps.
              if (step == 0 && pinned[point]) {
                pins.Add(index);
              }
              if (point < supportedSegments) {
                rig.supportedNodes.Add(index);
              }
              previous = index;
            }
          }
          if (front) {
            frontEnd = previous;
          } else {
            backEnd = previous;
          }
        }

        // A shoulder drape is split at its left pin into a front chain and
        // a back chain; the back chain is fitted up to its right pin.
        if (drape) {
          // The left pin's node is reused as the start of both chains: the front chain runs from
          // it back to path[0], and the back chain runs from it to the path's end.
          var left = recipe.shoulderPins[0];
          var right = recipe.shoulderPins[1];
          var leftPath = path.Take(left + 1).Reverse().ToArray();
          // The front chain keeps its shape and is shifted by the left pin's fit offset.
          var leftOffset = Fit(leftPath[0]) - leftPath[0];
          AppendFitPath(leftPath,
            leftPath.Select(p => p + leftOffset).ToArray(),
            leftPath.Select((_, i) => i == 0).ToArray(),
            bendEdges, true, 0);
          var rule = path.Skip(left).ToArray();
          var targets = rule.Select(Fit).ToArray();
          var rightOffset = Fit(path[right]) - path[right];
          // Points past the right pin stop being fitted and shift by the right pin's offset,
          // keeping the hanging tail rigid relative to it.
          for (var i = right - left; i < rule.Length; i++) {
            targets[i] = rule[i] + rightOffset;
          }
          AppendFitPath(rule, targets, rule.Select(
            (_, i) => i == 0 || i == right - left).ToArray(),
            bendEdges, false, right - left);
        } else {
          // A non-drape path is shifted as a whole by its first point's fit offset.
          var offset = Fit(path[0]) - path[0];
          AppendFitPath(path,
            path.Select(p => p + offset).ToArray(),
            path.Select((_, i) => i == 0).ToArray(),
            bendEdges, false, 0);
          // The single chain's first node counts as the front end.
          frontEnd = roots[0];
        }
        var nodeArray = nodes.ToArray();
        var fit = fitted.ToArray();
        var parentArray = parents.ToArray();
        // Largest distance between any node's authored and fitted position; the install fails if
        // it exceeds the recipe limit.
        rig.MaxFitOffset = nodeArray.Select((p, i) =>
          Vector3.Distance(p, fit[i])).Max();
        if (rig.MaxFitOffset > recipe.maximumFitOffset) {
          throw new InvalidOperationException(
            "Wearable graph fit budget exceeded: " + scarf.name);
        }
        // Bones are built at the fitted positions, while nodeArray keeps the authored positions
        // used for binding.
        rig.CreateBones(fit, parentArray);
        rig.EndBone = backEnd;
        rig.attachment = neck?.Attachment;
        rig.attachmentBindInverse = rig.attachment == null ? Matrix4x4.identity :
          WearableFitPose.RelativeMatrix(rig.attachment, scarf).inverse;
        // Chain pins plus the coincident root.
        rig.fixedRoots = pins.Append(0).ToArray();
        rig.pinRestPoints = fit;
        var parts = new List<SkinnedMeshRenderer>();
        // The envelope's signature becomes part of the bind cache key; pieces without a neck use
        // an empty string.
        var signature = neck?.BindingSignature(
          recipe.wrapRadius, WearableCageSection.SupportRadius(thickness),
          drape) ?? "";
        foreach (var filter in
            scarf.GetComponentsInChildren<MeshFilter>()) {
          var part = filter.GetComponentInParent<WearablePart>();
          if (part.motion == WearablePart.Motion.LooseDetail) {
            continue; // bound by its own detail driver below
          }
          var flexible =
            part.motion == WearablePart.Motion.Flexible;
          // Rigid ends follow their chosen chain end, Flexible parts are weighted along edges, and
          // any other motion binds to bone 0 with full fitting.
          var endpoint = part.motion == WearablePart.Motion.RigidEnd
            ? (part.endpoint == 0 ? frontEnd : backEnd) : 0;
          var skin = rig.Bind(filter, nodeArray, fit, parentArray,
            flexible ? -1 : endpoint, Fit,
            bendEdges, signature);
          if (skin != null) {
            parts.Add(skin);
          }
        }
        foreach (var part in scarf.GetComponentsInChildren<WearablePart>()
            .Where(p => p.motion == WearablePart.Motion.LooseDetail)
            .ToArray()) {
          // The detail hangs from the endpoint chosen by its parent part.
          var endpoint = part.transform.parent.GetComponentInParent<
            WearablePart>().endpoint == 0 ? frontEnd : backEnd;
          var driver =
            rig.CreateDetail(part, endpoint, fit[endpoint] - nodeArray[endpoint]);
          parts.AddRange(driver.Skins);
          foreach (var skin in driver.Skins) {
            rig.skinParts.Add(skin, part);
          }
        }
        rig.Skins = parts.ToArray();
        // A drape passes its pins and is simulated as a cage; other pieces use plain BoneCloth
        // from their chain roots.
        rig.StartCloth(roots, thickness,
          contacts: rig.Surfaces.Contacts.ToList(),
          panel: false, pins: drape ? pins : null);
        // Widen the collision radius along the chain to cover rigid end
        // meshes.
        if (flatten || recipe.attachmentOnly) {
          // Per-node contact radius starts at the thickness and grows to reach every rigid-end
          // vertex.
          var rigGraphRadius = new float[nodeArray.Length];
          Array.Fill(rigGraphRadius, thickness);
          foreach (var filter in
              scarf.GetComponentsInChildren<MeshFilter>()) {
            var part = filter.GetComponentInParent<WearablePart>();
            if (part?.motion != WearablePart.Motion.RigidEnd) {
              continue;
            }
            // Attachment-only pieces measure only the pinned segment: the first edge node for
            // endpoint 0, otherwise the back end.
            var pinned = part.endpoint == 0 ? bendEdges[0] : backEnd;
            var toRig = WearableFitPose.RelativeMatrix(
              filter.transform, scarf);
            foreach (var source in filter.sharedMesh.vertices) {
              var p = toRig.MultiplyPoint3x4(source);
              var segment = float.PositiveInfinity;
              var support = -1;
              foreach (var node in bendEdges) {
                if (recipe.attachmentOnly && node != pinned) {
                  continue;
                }
                // Each vertex is measured against every edge segment in authored space, and the
                // closest edge raises both of its end nodes to the distance plus padding.
                var d = WearableBodyShell.DistanceToSegment(
                  p, nodeArray[parentArray[node]], nodeArray[node]);
                if (d < segment) {
                  segment = d;
                  support = node;
                }
              }
              if (support >= 0) {
                var graph = segment + recipe.contactPadding;
                rigGraphRadius[support] = Mathf.Max(
                  rigGraphRadius[support], graph);
                rigGraphRadius[parentArray[support]] = Mathf.Max(
                  rigGraphRadius[parentArray[support]], graph);
              }
            }
          }
          // Arc length along the fitted tree; node indices grow down each chain, so a parent is
          // always summed first.
          var graphDistance = new float[nodeArray.Length];
          for (var n = 1; n < nodeArray.Length; n++) {
            if (parentArray[n] >= 0) {
              graphDistance[n] = graphDistance[parentArray[n]] +
                Vector3.Distance(fit[n], fit[parentArray[n]]);
            }
          }
          var rigGraphMaximum = rigGraphRadius.Max();
          if (rigGraphMaximum > 1) {
            throw new InvalidOperationException(
              "Wearable contact radius exceeds its validated ceiling.");
          }
          // Keys map normalised arc length to radius relative to the maximum: a node halfway along
          // with radius 0.06 under a 0.12 maximum gets key (0.5, 0.5).
          var braces = new AnimationCurve();
          for (var node = roots[0]; node <= backEnd; node++) {
            braces.AddKey(graphDistance[node] /
              graphDistance[backEnd], rigGraphRadius[node] /
              rigGraphMaximum);
          }
          // The collision radius becomes the maximum scaled by the curve along the chain.
          rig.Cloth.SerializeData.radius.SetValue(
            rigGraphMaximum, braces);
        }
        // Without a drape, StartCloth's angle restoration and angle limit are turned off again.
        if (!drape) {
          rig.Cloth.SerializeData.angleRestorationConstraint
            .useAngleRestoration = false;
          rig.Cloth.SerializeData.angleLimitConstraint.useAngleLimit = false;
        }
        return true;
      } catch (Exception error) {
        if (rig != null) {
          rig.failed = true;
          rig.ReleaseForRebuild();
        }
        Debug.LogWarning("Wearable cloth skipped for " + scarf.name +
          ": " + error.Message);
        return false;
      }
    }

    // Creates a child rig for a loose detail hanging from an endpoint bone.
    private WearableRig CreateDetail(
        WearablePart part, int endpoint, Vector3 fitOffset) {
      // The host starts at the part's local pose under the part's parent, so the detail path's
      // coordinates apply unchanged during binding.
      var host = new GameObject("WearableDetailDriver");
      generated.Add(host);
      host.transform.SetParent(part.transform.parent, false);
      host.transform.SetLocalPositionAndRotation(
        part.transform.localPosition, part.transform.localRotation);
      host.transform.localScale = part.transform.localScale;
      var rig = host.AddComponent<WearableRig>();
      // Registering the detail first lets ReleaseForRebuild reach it even if later setup throws.
      details.Add(rig);
      rig.DetailOwner = this;
      rig.appearance = appearance;
      rig.Surfaces = Surfaces;
      rig.Material = part.detailMaterial ==
        WearablePart.StrandMaterial.Plush
        ? MaterialKind.Plush : MaterialKind.Woven;
      rig.drag = rig.Material == MaterialKind.Plush ? 0.03f : 0.08f;
      var source = part.detailPath;
      // Resample the authored path at roughly the detail's thickness.
      var arc = new float[source.Length];
      for (var i = 1; i < source.Length; i++) {
        arc[i] = arc[i - 1] + Vector3.Distance(source[i - 1], source[i]);
      }
      // Segment count is total arc length over the detail thickness, using at least 0.1 m per
      // segment: a 0.45 m path gives 4 segments and 5 points.
      var subdivisions = Mathf.Max(1, Mathf.FloorToInt(
        arc[arc.Length - 1] /
        Mathf.Max(1e-1f, part.detailRadius + 6e-3f)));
      var path = new Vector3[subdivisions + 1];
      var segment = 1;
      // Each sample walks forward to the source segment that contains its arc distance and
      // interpolates within it; segment only increases because targets increase.
      for (var sample = 0; sample < path.Length; sample++) {
        var target = arc[arc.Length - 1] * sample / subdivisions;
        while (segment < source.Length - 1 && arc[segment] < target) {
          segment++;
        }
        path[sample] = Vector3.Lerp(
          source[segment - 1], source[segment],
          Mathf.InverseLerp(arc[segment - 1], arc[segment], target));
      }
      // A single chain with no coincident root; node 0 is the pinned root.
      var parents = Enumerable.Range(-1, path.Length).ToArray();
      rig.CreateBones(path, parents);
      rig.EndBone = path.Length - 1;
      rig.fixedRoots = new[] { 0 };
      rig.pinRestPoints = path;
      // Meshes under the rigid tip follow the last node; all others are weighted along the chain.
      rig.Skins = part.GetComponentsInChildren<MeshFilter>().Select(
        f => rig.Bind(f, path, path,
          parents, part.detailRigidTip != null &&
            f.transform.IsChildOf(part.detailRigidTip) ?
            path.Length - 1 : -1, p => p, null, "")
      ).Where(s => s != null).ToArray();
      // The collision radius grows to the furthest vertex from the chain, so the detail's mesh
      // sits inside its own collision shell.
      var detailRadius = part.detailRadius;
      foreach (var skin in rig.Skins) {
        foreach (var point in skin.sharedMesh.vertices) {
          var bodyDistance = float.PositiveInfinity;
          for (var node = 1; node < path.Length; node++) {
            bodyDistance = Mathf.Min(bodyDistance,
              WearableBodyShell.DistanceToSegment(
                point, path[node - 1], path[node]));
          }
          detailRadius = Mathf.Max(detailRadius, bodyDistance);
        }
      }
      var localToRig = WearableFitPose.RelativeMatrix(host.transform, transform);
      // Adds the owner's fit offset for the endpoint to the host's pose in the owner rig space.
      localToRig.SetColumn(3, localToRig.GetColumn(3) + (Vector4)fitOffset);
      // Expresses that fitted pose in the endpoint bone's frame, so reparenting under the bone
      // keeps the detail in place while making it follow the end.
      var fittedPose = WearableFitPose.RelativeMatrix(
        Bones[endpoint], transform).inverse * localToRig;
      host.transform.SetParent(Bones[endpoint], false);
      host.transform.SetLocalPositionAndRotation(
        fittedPose.GetColumn(3), fittedPose.rotation);
      host.transform.localScale = fittedPose.lossyScale;
      // The detail's simulation root hangs from the matching simulation bone with the same local
      // pose, so both trees stay aligned.
      rig.simulationRoot.SetParent(simulationBones[endpoint], false);
      rig.simulationOnDetailBone = true;
      rig.simulationRoot.SetLocalPositionAndRotation(
        host.transform.localPosition, host.transform.localRotation);
      rig.simulationRoot.localScale = host.transform.localScale;
      // Collision radius adds the same 6 mm margin used for resampling.
      rig.StartCloth(new List<int> { 0 }, detailRadius + 6e-3f,
        contacts: Surfaces.Contacts.ToList(), panel: false);
      rig.Cloth.SerializeData.angleRestorationConstraint.stiffness
        .SetValue(part.detailBendStiffness);
      return rig;
    }

    // Builds a free-hanging rectangular test panel.
    public static WearableRig CreatePanel(
        Transform parent, Material material, MaterialKind kind,
        float width = .22f, float length = .65f) {
      // A 3 × 13 grid of bone chains: columns at -w/2, 0 and +w/2, with rows stepping down
      // length/12. A 0.65 m panel has 5.4 cm steps.
      var go = new GameObject("MagicaTestPanel");
      go.transform.SetParent(parent, false);
      var rig = go.AddComponent<WearableRig>();
      rig.Material = kind;
      rig.drag = kind == MaterialKind.Woven ? 6e-1f : 2.5e-2f;
      var nodes = new Vector3[39];
      var parents = new int[nodes.Length];
      var roots = new List<int>();
      for (var row = 0; row < 3; row++) {
        roots.Add(row * 13);
        for (var node = 0; node < 13; node++) {
          var index = row * 13 + node;
          nodes[index] = new Vector3(
            (row / 2f - 0.5f) * width, -node * length / 12f, 0);
          parents[index] = node == 0 ? -1 : index - 1;
        }
      }
      rig.CreateBones(nodes, parents);
      var simulationVertices =
        new Vector3[nodes.Length * 2];
      var normals = new Vector3[simulationVertices.Length];
      var weights = new BoneWeight[simulationVertices.Length];
      var triangles = new List<int>();
      // Two copies of every vertex with opposite normals and opposite winding make the panel
      // visible from both sides.
      for (var side = 0; side < 2; side++) {
        var firstVertex = side * nodes.Length;
        for (var node = 0; node < nodes.Length; node++) {
          simulationVertices[firstVertex + node] = nodes[node];
          normals[firstVertex + node] = side == 0 ? Vector3.forward :
            Vector3.back;
          weights[firstVertex + node] = new BoneWeight {
            boneIndex0 = node, weight0 = 1 };
        }
        for (var row = 0; row < 2; row++) {
          for (var node = 0; node < 12; node++) {
            // a and c are neighbours along a column, b and d the same nodes in the next column.
            var a = firstVertex + row * 13 + node;
            var b = a + 13;
            var c = a + 1;
            var d = b + 1;
            if (side == 0) {
              triangles.AddRange(new[] { a, c, b, b, c, d });
            } else {
              triangles.AddRange(new[] { a, b, c, b, d, c });
            }
          }
        }
      }
      var mesh = new Mesh { name = "MagicaPanelSimulation" };
      mesh.vertices = simulationVertices;
      mesh.normals = normals;
      mesh.triangles = triangles.ToArray();
      mesh.boneWeights = weights;
      // Bindposes are taken from the freshly created bones, so the rest mesh matches them.
      mesh.bindposes = Array.ConvertAll(rig.Bones,
        b => WearableFitPose.RelativeMatrix(go.transform, b));
      mesh.RecalculateBounds();
      rig.ownedMeshes.Add(mesh);
      var skin = go.AddComponent<SkinnedMeshRenderer>();
      skin.sharedMesh = mesh;
      skin.sharedMaterial = material;
      skin.bones = rig.Bones;
      skin.rootBone = go.transform;
      // Fixed bounds around the hanging length, and updates continue offscreen, so swinging
      // geometry does not get culled on stale bounds.
      skin.localBounds = new Bounds(Vector3.down * length *
        0.5f, Vector3.one * (length * 2 + width));
      skin.updateWhenOffscreen = true;
      rig.Skins = new[] { skin };
      // All three column roots are fixed and the panel has no colliders.
      rig.StartCloth(roots, 0.015f,
        new List<MagicaCloth2.ColliderComponent>(), panel: true);
      return rig;
    }
    public static bool TryInstallHanger(
        WearableHanger recipe, WizardAppearance owner) {
      // Mirrors TryInstall: already rigged counts as success, and any error releases the partial
      // rig and returns false.
      if (!Application.isPlaying || recipe == null) {
        return false;
      }
      if (recipe.GetComponent<WearableRig>() != null) {
        return true;
      }
      try {
        var surfaces = owner != null ? owner.Wardrobe.Surfaces : null;
        if (surfaces == null) {
          throw new InvalidOperationException(
            "A live wardrobe surface cache is required to install hangers.");
        }
        CreateHanger(recipe, surfaces.Contacts.ToList(), owner);
        return true;
      } catch (Exception error) {
        var rig = recipe.GetComponent<WearableRig>();
        if (rig != null) {
          rig.failed = true;
          rig.ReleaseForRebuild();
        }
        Debug.LogWarning("Wearable hanger skipped for " +
          recipe.name + ": " + error.Message);
        return false;
      }
    }

    /// <summary>
    /// Builds a two-bone pendulum from pivot to tip with the pivot pinned. Contacts, when given,
    /// must all belong to the owner's shared surface cache.
    /// </summary>
    public static WearableRig CreateHanger(
        WearableHanger recipe, List<ColliderComponent> contacts,
        WizardAppearance owner = null) {
      var surfaces = owner != null ? owner.Wardrobe.Surfaces : null;
      if (contacts.Count > 0) {
        if (surfaces == null || contacts.Any(
              c => !surfaces.Contacts.Contains(c))) {
          throw new InvalidOperationException(
            "Hanger contacts must come from the shared surface cache.");
        }
      }
      var rig = recipe.gameObject.AddComponent<WearableRig>();
      rig.appearance = owner;
      rig.Surfaces = surfaces;
      rig.Material = MaterialKind.Plush;
      rig.drag = 8e-3f;
      // Source motion is disabled before validation so a failing recipe can be released back to
      // its original state.
      rig.DisableSourceMotion();
      try {
        recipe.Validate();
      } catch {
        rig.failed = true;
        rig.ReleaseForRebuild();
        throw;
      }
      var points = new[] { recipe.pivot, recipe.tip };
      var parents = new[] { -1, 0 };
      rig.CreateBones(points, parents);
      rig.fixedRoots = new[] { 0 };
      rig.pinRestPoints = points;
      rig.Skins = recipe.GetComponentsInChildren<MeshFilter>().Select(
        f => rig.Bind(f, points, points,
          parents, 0, p => p, null, "")).Where(s => s != null).ToArray();
      rig.StartCloth(new List<int> { 0 }, recipe.radius, contacts, false);
      var data = rig.Cloth.SerializeData;
      // Unlike other rigs, hangers take full root rotation and rotational interpolation.
      data.rootRotation = 1f;
      data.rotationalInterpolation = 1f;
      // Secured hangers restore harder and swing through a smaller angle.
      var restoration = data.angleRestorationConstraint;
      restoration.useAngleRestoration = true;
      restoration.stiffness.SetValue(
        recipe.secured ? 6.5e-1f : 2.5e-1f);
      restoration.velocityAttenuation = 0.7f;
      var limit = data.angleLimitConstraint;
      limit.useAngleLimit = true;
      limit.limitAngle.SetValue(recipe.secured ? 12f : 40f);
      data.damping.SetValue(0.5f);
      // Secured hangers inherit less movement (0.3 against 0.5) and use the same value for world
      // and local inertia.
      data.inertiaConstraint.worldInertia = recipe.secured ? 0.3f : 0.5f;
      data.inertiaConstraint.localInertia = data.inertiaConstraint.worldInertia;
      return rig;
    }

    // Creates the rendered bones under this transform and a matching tree of
    // simulation bones under the shared simulation space.
    private void CreateBones(
        Vector3[] points, int[] parents) {
      // Uses the surfaces' space, else the owner's space, and only creates a private space when
      // neither exists.
      SimulationSpace = Surfaces != null ? Surfaces.Space :
        DetailOwner != null ? DetailOwner.SimulationSpace : null;
      if (SimulationSpace == null) {
        SimulationSpace = WearableSimulationSpace.Create(transform);
        ownsSimulationSpace = true;
      }
      simulationRoot = new GameObject("SimulationRoot").transform;
      // A rig that is the space source puts its root directly under the space; any other rig hangs
      // from the space's Mirror of its parent, and SyncSimulationRoot supplies its local pose.
      simulationRoot.SetParent(transform ==
        SimulationSpace.Source ? SimulationSpace.transform :
        SimulationSpace.Mirror(transform.parent), false);
      SyncSimulationRoot();
      simulationBones = new Transform[points.Length];
      Bones = new Transform[points.Length];
      boneParents = parents;
      // Distance from each node to its parent, 0 for roots.
      restLengths = points.Select(
        (p, i) => parents[i] < 0 ? 0f :
          Vector3.Distance(p, points[parents[i]])).ToArray();
      // Only rendered bones are recorded in generated; simulation bones go away with
      // simulationRoot.
      for (var i = 0; i < points.Length; i++) {
        Bones[i] = new GameObject("Bone" + i).transform;
        generated.Add(Bones[i].gameObject);
        simulationBones[i] = new GameObject("SimBone" + i).transform;
      }
      // Parenting runs as a second pass because a parent can have a higher index than its child,
      // as in split bone curves.
      for (var i = 0; i < points.Length; i++) {
        Bones[i].SetParent(
          parents[i] < 0 ? transform : Bones[parents[i]], false);
        // Bones carry offsets from their parent with identity rotation, and the simulation bones
        // copy them.
        Bones[i].localPosition = parents[i] < 0 ? points[i]
          : points[i] - points[parents[i]];
        Bones[i].localRotation = Quaternion.identity;
        simulationBones[i].SetParent(
          parents[i] < 0 ? simulationRoot : simulationBones[parents[i]],
          false);
        simulationBones[i].localPosition = Bones[i].localPosition;
      }
      restEdges = points.Select(
        (p, i) => parents[i] < 0 ? Vector3.zero : p - points[parents[i]])
        .ToArray();
      restPositions = Array.ConvertAll(Bones, b => b.localPosition);
      restRotations = Array.ConvertAll(Bones, b => b.localRotation);
    }
    /// <summary>
    /// Meshes created by this rig, destroyed in OnDestroy.
    /// </summary>
    private readonly List<Mesh> ownedMeshes = new List<Mesh>();
    /// <summary>
    /// Objects created under the rig or the avatar, deactivated, unparented and destroyed on
    /// release.
    /// </summary>
    private readonly List<GameObject> generated = new List<GameObject>();
    /// <summary>
    /// Original renderers hidden by Bind, with their previous enabled state for restoring.
    /// </summary>
    private readonly List<(Renderer, bool)> sourceRenderers =
      new List<(Renderer, bool)>();
    /// <summary>
    /// Maps each created skin to the part it came from; PartFor reads it.
    /// </summary>
    private readonly Dictionary<SkinnedMeshRenderer, WearablePart>
      skinParts = new Dictionary<SkinnedMeshRenderer, WearablePart>();
    /// <summary>
    /// Rest state (enabled, position, rotation, scale) of each disabled motion behaviour, put back
    /// on release.
    /// </summary>
    private readonly Dictionary<Behaviour, (bool, Vector3, Quaternion, Vector3)>
      sourceMotion = new Dictionary<Behaviour, (bool, Vector3, Quaternion, Vector3)>();
    /// <summary>
    /// Pinned node indices. Most factories include the coincident root 0; FollowAttachment
    /// positions each of these.
    /// </summary>
    private int[] fixedRoots = Array.Empty<int>();
    private float[] restLengths;
    private Vector3[] restEdges;
    private int[] boneParents;
    /// <summary>
    /// Replay mode follows SampleReplay's clock instead of wall time and is inherited by details.
    /// </summary>
    private bool replay;
    private bool replayPaused;
    private float lastReplayTime;
    /// <summary>
    /// Air drag factor used by LateUpdate; each factory sets its own value.
    /// </summary>
    private float drag;
    /// <summary>
    /// Animated bones, their weights, and the pin's rest point in each bone's frame.
    /// </summary>
    private sealed class AnimatedPin {
      public Transform[] bones;
      public float[] weights;
      public Vector3[] localPoints;
    }

    // Opt-in through a local developer file.
    private static readonly bool developerOptIn = DeveloperFiles.On &&
      File.Exists("Wearable.md");

    /// <summary>
    /// Fitted vertex data kept in the static cache, reused when an identical bind recurs.
    /// </summary>
    private sealed class BoundGeometry {
      public Vector3[] vertices;
      public BoneWeight[] weights;
      public Vector3[] normals;
      public Vector4[] tangents;
    }
    /// <summary>
    /// Static cache shared by all rigs and keyed by BindingKey.
    /// </summary>
    private static readonly Dictionary<string, BoundGeometry>
      boundGeometry = new Dictionary<string, BoundGeometry>();
    /// <summary>
    /// Keys in insertion order, used to evict the oldest entries first.
    /// </summary>
    private static readonly Queue<string> boundOrder =
      new Queue<string>();
    /// <summary>
    /// Total vertices held in the cache, capped at 262,144.
    /// </summary>
    private static int boundVertices;
    // Clears the bind cache when the runtime initialises.
    [RuntimeInitializeOnLoadMethod(
      RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetBoundGeometry() {
      // Runs at subsystem registration, so the static cache starts empty in each play session.
      boundGeometry.Clear();
      boundOrder.Clear();
      boundVertices = 0;
    }

    // Hashes every input of a mesh bind so identical binds reuse the cached
    // geometry.
    private static string BindingKey(
        Mesh source, Matrix4x4 toRig, Vector3[] original,
        Vector3[] fitted, int[] parents, int rigid,
        List<int> edges, string signature) {
      // Serialises every bind input, including the transform's float bits and the source mesh
      // streams, and hashes the bytes; any change in mesh, pose, tree or signature gives a new
      // key.
      using var stream = new MemoryStream();
      using var writer = new BinaryWriter(stream);
      writer.Write(signature);
      writer.Write(rigid);
      for (var i = 0; i < 16; i++) {
        WearableHashWriter.WriteFloatBits(writer, toRig[i]);
      }
      WearableHashWriter.WritePacked(writer, original);
      WearableHashWriter.WritePacked(writer, fitted);
      WearableHashWriter.WritePacked(writer, parents);
      WearableHashWriter.WritePacked(writer,
        edges?.ToArray() ?? Array.Empty<int>());
      WearableHashWriter.WritePacked(writer, source.vertices);
      WearableHashWriter.WritePacked(writer, source.normals);
      WearableHashWriter.WritePacked(writer, source.tangents);
      WearableHashWriter.WritePacked(writer, source.uv);
      WearableHashWriter.WritePacked(writer, source.triangles);
      writer.Flush();
      // GetBuffer may be longer than the written data, so only stream.Length bytes are hashed.
      return Hash128.Compute(stream.GetBuffer(), 0,
        (int)stream.Length).ToString();
    }

    private SkinnedMeshRenderer Bind(
        MeshFilter filter, Vector3[] original, Vector3[] fitted,
        int[] parents, int rigid, Func<Vector3, Vector3> fit,
        List<int> bindingEdges = null,
        string bindingSignature = null) {
      using var hitch = Hitches.Measure(
        "Alichie 17e5 cheat: wearable mesh bind");
      var source = filter.sharedMesh;
      var renderer = filter.GetComponent<MeshRenderer>();
      // Unreadable meshes and missing or disabled renderers are skipped with null, and callers
      // drop those entries.
      if (source == null || !source.isReadable ||
          renderer == null || !renderer.enabled) {
        return null;
      }
      // The source mesh is copied, so its vertices and weights can be changed without touching the
      // shared asset.
      var mesh = UnityEngine.Object.Instantiate(source);
      mesh.name += " fitted";
      ownedMeshes.Add(mesh);
      var vertices = mesh.vertices;
      var weights = new BoneWeight[vertices.Length];
      var toRig = WearableFitPose.RelativeMatrix(filter.transform, transform);
      // Keys are computed only in play mode and only when a signature is given; the other callers
      // pass "".
      var key = Application.isPlaying && bindingSignature != null
        ? BindingKey(source, toRig, original, fitted, parents, rigid,
            bindingEdges, bindingSignature) : null;
      if (key != null && boundGeometry.TryGetValue(key, out var cached)) {
        using var cacheHit = Hitches.Measure(
          "Alichie 17e5 cheat: wearable mesh bind cached");
        vertices = cached.vertices;
        weights = cached.weights;
        mesh.vertices = vertices;
        mesh.boneWeights = weights;
        mesh.normals = cached.normals;
        mesh.tangents = cached.tangents;
      } else {
        // Flexible vertices are weighted between the two ends of their
        // nearest chain edge; rigid vertices follow a single bone.
        var edges = rigid >= 0 ? Array.Empty<(
          int parent, int child, Vector3 before, Vector3 edge,
          float edgeSqr)>() : Enumerable.Range(
            1, original.Length - 1)
            .Where(n => parents[n] >= 0 && (bindingEdges == null ||
              bindingEdges.Contains(n)))
            .Select(n => (parent: parents[n], child: n,
              before: original[parents[n]],
              edge: original[n] - original[parents[n]],
              edgeSqr: (original[n] - original[parents[n]]).sqrMagnitude))
            .ToArray();
        using (var vertexHitch = Hitches.Measure(Hitches.Profiled is null
            ? "Alichie 17e5 cheat: wearable mesh bone restore"
            : "Alichie 17e5 cheat: wearable mesh bone restore " +
              filter.name.Replace(',', '_') + " rigid=" + rigid +
              " vertices=" + vertices.Length)) {
          for (var i = 0; i < vertices.Length; i++) {
            // Vertices move into rig space first, and fitted offsets are applied there.
            var p = toRig.MultiplyPoint3x4(vertices[i]);
            if (rigid >= 0) {
              // Rigid 0 fits each vertex onto the neck individually; another rigid node moves the
              // vertex by that node's fit offset.
              p = rigid == 0 ? fit(p) :
                p + fitted[rigid] - original[rigid];
              weights[i] = new BoneWeight { boneIndex0 = rigid,
                weight0 = 1 };
            } else {
              var projection = 0f;
              var nearest = float.MaxValue;
              var parent = 0;
              var child = 0;
              foreach (var edge in edges) {
                // Projects the vertex onto each edge in authored space and keeps the nearest.
                var t = Mathf.Clamp01(Vector3.Dot(
                  p - edge.before, edge.edge) / edge.edgeSqr);
                var candidate = (p -
                  Vector3.Lerp(original[edge.parent], original[edge.child], t))
                  .sqrMagnitude;
                if (candidate < nearest) {
                  nearest = candidate;
                  projection = t;
                  parent = edge.parent;
                  child = edge.child;
                }
              }
              // With no usable edge the vertex is fitted directly and follows bone 0.
              if (nearest == float.MaxValue) {
                p = fit(p);
                weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1 };
              } else {
                // The vertex moves by the blended fit offsets of the edge ends and is weighted the
                // same way: t = 0.25 gives 0.75 on the parent and 0.25 on the child.
                p += Vector3.Lerp(fitted[parent] - original[parent],
                  fitted[child] - original[child], projection);
                weights[i] = new BoneWeight { boneIndex0 = parent,
                  weight0 = 1 - projection, boneIndex1 = child,
                  weight1 = projection };
              }
            }
            vertices[i] = p;
          }
        }
        mesh.vertices = vertices;
        mesh.boneWeights = weights;
        using (Hitches.Span seam = Hitches.Measure(
            "Alichie 17e5 cheat: wearable seam normals")) {
          // Seam copies get averaged normals so the fitted mesh shows no new splits.
          RecalculateSeamNormals(mesh, source);
        }
        mesh.RecalculateBounds();
        // Tangents are only recalculated when the mesh has one UV per vertex.
        if (mesh.uv.Length == vertices.Length) {
          using Hitches.Span tangents = Hitches.Measure(
            "Alichie 17e5 cheat: wearable mesh tangents");
          mesh.RecalculateTangents();
        }
        // Cache only bounded sizes, evicting the oldest entries.
        if (key != null && vertices.Length <= 65536) {
          while (boundGeometry.Count >= 128 ||
              boundVertices + vertices.Length > 262144) {
            var old = boundOrder.Dequeue();
            boundVertices -= boundGeometry[old].vertices.Length;
            boundGeometry.Remove(old);
          }
          boundGeometry.Add(key, new BoundGeometry {
            vertices = vertices, weights = weights,
            normals = mesh.normals, tangents = mesh.tangents });
          boundOrder.Enqueue(key);
          boundVertices += vertices.Length;
        }
      }
      // Bindposes come from the current bones relative to the rig, which are at rest when binding
      // happens.
      mesh.bindposes = Array.ConvertAll(Bones,
        b => WearableFitPose.RelativeMatrix(transform, b));
      mesh.RecalculateBounds();
      var skinObject = new GameObject(filter.name + " fitted");
      skinObject.transform.SetParent(transform, false);
      // The skin copies the source's layer, materials, shadow settings, rendering layers and
      // property blocks so it renders like the object it replaces.
      skinObject.layer = filter.gameObject.layer;
      generated.Add(skinObject);
      var skin = skinObject.AddComponent<SkinnedMeshRenderer>();
      skin.sharedMesh = mesh;
      skin.sharedMaterials = renderer.sharedMaterials;
      skin.bones = Bones;
      skin.rootBone = transform;
      skinParts.Add(skin, filter.GetComponentInParent<WearablePart>());
      skin.shadowCastingMode = renderer.shadowCastingMode;
      skin.receiveShadows = renderer.receiveShadows;
      skin.renderingLayerMask = renderer.renderingLayerMask;
      var properties = new MaterialPropertyBlock();
      renderer.GetPropertyBlock(properties);
      skin.SetPropertyBlock(properties);
      // Property blocks are also copied per material index.
      for (var i = 0; i < renderer.sharedMaterials.Length; i++) {
        renderer.GetPropertyBlock(properties, i);
        skin.SetPropertyBlock(properties, i);
      }
      var bounds = mesh.bounds;
      // Bounds grow by 1 m on every side, and updateWhenOffscreen keeps skinned bounds current
      // while the cloth swings.
      bounds.Expand(2f);
      skin.localBounds = bounds;
      skin.updateWhenOffscreen = true;
      // The source renderer is hidden and its previous state recorded for ReleaseForRebuild.
      sourceRenderers.Add((renderer, renderer.enabled));
      renderer.enabled = false;
      return skin;
    }

    // Stops the authored secondary-motion behaviours and puts their
    // transforms back to rest; ReleaseForRebuild restores them.
    private void DisableSourceMotion() {
      var recipe = GetComponent<WearableRecipe>();
      // The rest table comes from the recipe or hanger component and outlives this rig.
      var performed = recipe != null ? recipe.sourceMotion :
        GetComponent<WearableHanger>()?.sourceMotion;
      foreach (var motion in GetComponentsInChildren<Behaviour>().Where(
          m => m is OddmentMotion || m is ArtStudyMotion ||
               m is CosmeticSecondaryMotion)) {
        var folder = motion.transform;
        var rest = (motion.enabled, folder.localPosition,
          folder.localRotation, folder.localScale);
        if (performed != null) {
          // A rebuild starts from the first recorded rest state.
          if (performed.TryGetValue(motion, out var original)) {
            rest = original;
          } else {
            performed.Add(motion, rest);
          }
        }
        sourceMotion.Add(motion, rest);
        folder.SetLocalPositionAndRotation(rest.Item2, rest.Item3);
        folder.localScale = rest.Item4;
        motion.enabled = false;
      }
    }
    // Tears down everything this rig created and restores the source
    // renderers and motion before destroying the component.
    public void ReleaseForRebuild() {
      if (released) {
        return;
      }
      // Layer contacts are released before anything else is torn down.
      foreach (var contacts in
          GetComponents<WearableLayerContacts>()) {
        contacts.Release();
      }
      // The flags are set first, so callbacks during teardown see a released, unready and disabled
      // rig.
      released = true;
      ready = false;
      enabled = false;
      StopAllCoroutines();
      // Details are released before this rig, so they stop using the simulation bones before those
      // are destroyed.
      foreach (var detail in details) {
        if (detail != null) {
          detail.ReleaseForRebuild();
        }
      }
      MagicaManager.afterDelayedDelegate -= SampleSimulation;
      if (Cloth != null) {
        // The build callback is cleared so a late build result cannot reach a destroyed rig.
        Cloth.OnBuildComplete = null;
        Cloth.enabled = false;
        UnityEngine.Object.Destroy(Cloth);
      }
      if (simulationRoot != null) {
        // Objects are deactivated before Destroy, which Unity defers to the end of the frame, so
        // they stop simulating and rendering at once.
        simulationRoot.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(simulationRoot.gameObject);
      }
      if (boneClothHost != null) {
        boneClothHost.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(boneClothHost.gameObject);
      }
      foreach (var (renderer, wasEnabled) in sourceRenderers) {
        if (renderer != null) {
          renderer.enabled = wasEnabled;
        }
      }
      foreach (var pair in sourceMotion) {
        if (pair.Key != null) {
          pair.Key.transform.SetLocalPositionAndRotation(
            pair.Value.Item2, pair.Value.Item3);
          pair.Key.transform.localScale = pair.Value.Item4;
          pair.Key.enabled = pair.Value.Item1;
        }
      }
      foreach (var generatedObject in generated) {
        if (generatedObject != null) {
          generatedObject.SetActive(false);
          // Unparenting lets generated objects leave the source hierarchy immediately rather than
          // at the end of the frame.
          generatedObject.transform.SetParent(null, true);
          UnityEngine.Object.Destroy(generatedObject);
        }
      }
      // Destroying the component triggers OnDestroy, which frees meshes and an owned simulation
      // space.
      UnityEngine.Object.Destroy(this);
    }

    // Recalculates normals, then averages them across seam copies that
    // share a position and an authored normal.
    private static void RecalculateSeamNormals(
        Mesh mesh, Mesh source) {
      // Positions are quantised to 0.01 mm and normals to 1e-4. Split vertices at one position
      // with the same authored normal share a key and are averaged, while hard edges keep apart
      // because their authored normals differ.
      mesh.RecalculateNormals();
      var positions = source.vertices;
      var authored = source.normals;
      (Vector3Int, Vector3Int) Key(int i) => (
        Vector3Int.RoundToInt(positions[i] * 100000f),
        Vector3Int.RoundToInt(authored[i] * 10000));
      var normals = mesh.normals;
      // Without one authored normal per vertex, the plain recalculated normals are kept.
      if (authored.Length != positions.Length) {
        return;
      }
      var sum = new Dictionary<(Vector3Int, Vector3Int), Vector3>();
      for (var i = 0; i < normals.Length; i++) {
        var key = Key(i);
        sum.TryGetValue(key, out var total);
        sum[key] = total + normals[i];
      }
      for (var i = 0; i < normals.Length; i++) {
        normals[i] = sum[Key(i)].normalized;
      }
      mesh.normals = normals;
    }
    // Configures the MagicaCloth component and queues its build.
    private void StartCloth(
        List<int> roots, float radius, List<ColliderComponent> contacts,
        bool panel, List<int> pins = null) {
      // The frequency is global to the solver and set again before each build.
      MagicaManager.SetSimulationFrequency(
        SimulationFrequency);
      // The cloth lives on simulationRoot, so ReleaseForRebuild and OnDestroy remove it together
      // with the simulation bones.
      Cloth = simulationRoot.gameObject
        .AddComponent<MagicaCloth2.MagicaCloth>();
      Cloth.DisableAutoBuild();
      var data = Cloth.SerializeData;
      data.clothType = MagicaCloth2.ClothProcess.ClothType.BoneCloth;
      data.rootBones = roots.Select(i => simulationBones[i]).ToList();
      // A pins list selects the cage path; without it the roots and their descendants form
      // BoneCloth.
      if (pins != null) {
        CreateDrapeCage(data, pins);
      } else {
        // BoneCloth builds every descendant of the roots; only generated
        // simulation bones take part, and the roots stay fixed.
        var roles = new HashSet<Transform>(simulationBones);
        var attached = new HashSet<Transform>(data.rootBones);
        var attributes = Cloth.GetSerializeData2().boneAttributeDict;
        foreach (var driven in data.rootBones) {
          foreach (var bone in driven.GetComponentsInChildren<Transform>()) {
            attributes[bone] = !roles.Contains(bone)
              ? MagicaCloth2.VertexAttribute.Invalid
              : attached.Contains(bone) ? MagicaCloth2.VertexAttribute.Fixed
              : MagicaCloth2.VertexAttribute.Move;
          }
        }
      }
      // Samples after every solver step; ReleaseForRebuild and OnDestroy remove the subscription.
      MagicaManager.afterDelayedDelegate += SampleSimulation;
      data.cullingSettings.cameraCullingMode =
        MagicaCloth2.CullingSettings.CameraCullingMode.Reset;
      data.cullingSettings.cameraCullingMethod =
        MagicaCloth2.CullingSettings.CameraCullingMethod.ManualRenderer;
      // Culling is tested against this rig's skins, so Skins must be assigned before StartCloth.
      data.cullingSettings.cameraCullingRenderers =
        Skins.Cast<Renderer>().ToList();
      data.connectionMode = panel
        ? MagicaCloth2.RenderSetupData.BoneConnectionMode.SequentialNonLoopMesh
        : MagicaCloth2.RenderSetupData.BoneConnectionMode.Line;
      data.rootRotation = 0f;
      data.rotationalInterpolation = 5e-1f;
      data.updateMode = MagicaCloth2.ClothUpdateMode.Unscaled;
      data.gravity = 9.81f;
      // Factories may replace this default damping afterwards.
      data.damping.SetValue(Material == MaterialKind.Plush
        ? 0.18f : 0.07f);
      // Magica's radius is measured from the particle centre; a rail cage
      // needs the distance from a rail to the outer surface.
      data.radius.SetValue(cageRailCount > 2
        ? Mathf.Sqrt(radius * radius + cageSectionRadius *
            cageSectionRadius - 2 * radius * cageSectionRadius *
            Mathf.Cos(Mathf.PI / cageRailCount))
        : pins != null ? WearableCageSection.ParticleRadius(radius)
        : radius);
      data.distanceConstraint.stiffness.SetValue(1f);
      // Cages disable angle restoration and the angle limit and rely on their mesh constraints
      // instead.
      data.angleRestorationConstraint.useAngleRestoration = pins == null;
      data.angleRestorationConstraint.stiffness.SetValue(
        panel ? 3.5e-2f : 5.5e-2f);
      data.angleRestorationConstraint.velocityAttenuation = 0.35f;
      data.angleLimitConstraint.useAngleLimit = pins == null;
      data.angleLimitConstraint.limitAngle.SetValue(75f);
      data.inertiaConstraint.worldInertia = 0.7f;
      data.inertiaConstraint.localInertia = 0.7f;
      // The shared anchor makes every wearable of the avatar inherit the same movement.
      data.inertiaConstraint.anchor = SimulationSpace.InertiaAnchor;
      data.inertiaConstraint.anchorInertia = 0f;
      data.inertiaConstraint.movementSpeedLimit.SetValue(true, 35f);
      data.inertiaConstraint.particleSpeedLimit.SetValue(true, 30f);
      // A jump over 3 m or a turn over 130° resets the cloth instead of simulating the snap.
      data.inertiaConstraint.teleportMode =
        MagicaCloth2.InertiaConstraint.TeleportMode.Reset;
      data.inertiaConstraint.teleportDistance = 3f;
      data.inertiaConstraint.teleportRotation = 130f;
      data.colliderCollisionConstraint.mode =
        MagicaCloth2.ColliderCollisionConstraint.Mode.Edge;
      data.colliderCollisionConstraint.friction = 1.2e-1f;
      data.colliderCollisionConstraint.colliderList = contacts;
      // Wind is applied by LateUpdate as drag instead.
      data.wind.movingWind = 0f;
      data.wind.influence = 0f;
      // The build is deferred; pins and frames keep their rest poses until it completes.
      QueueClothBuild();
      // Seeds velocity tracking at the current position.
      previousPosition = transform.position;
    }

    private void QueueClothBuild() {
      buildRequested = true;
      // Building waits while the rig is inactive and is skipped once queued, ready or failed;
      // buildRequested keeps the request for OnEnable.
      if (!isActiveAndEnabled || buildQueued || ready || failed) {
        return;
      }
      buildQueued = true;
      StartCoroutine(BuildWhenStarted());
    }

    private IEnumerator BuildWhenStarted() {
      // Waits one frame so the whole setup, including later factory overrides of serialize data,
      // is in place before BuildAndRun reads it.
      yield return null;
      buildQueued = false;
      buildRequested = false;
      if (Cloth == null) {
        yield break;
      }
      Cloth.OnBuildComplete = (_, success) => {
        // The rig may have been destroyed before the build finished.
        if (this == null) {
          return;
        }
        // Success marks the rig ready; failure logs the solver's result and puts the bones back at
        // rest.
        ready = success;
        failed = !success;
        if (!success) {
          Debug.LogError("Wearable Magica build failed: " +
            Cloth.Process.Result.GetResultString());
          RestoreRest();
        }
      };
      // A rejected start fails at once without waiting for a callback.
      if (!Cloth.BuildAndRun()) {
        failed = true;
        RestoreRest();
      }
    }

    // Switches between scaled and unscaled simulation time.
    public void SetClock(bool unscaled) {
      // Requires a configured cloth, and each detail is switched to the same clock.
      Cloth.SerializeData.updateMode =
        unscaled ? MagicaCloth2.ClothUpdateMode.Unscaled
          : MagicaCloth2.ClothUpdateMode.Normal;
      Cloth.SetParameterChange();
      // Clears the velocity sample, since the elapsed time changes meaning with the clock.
      sampled = false;
      foreach (var detail in details) {
        detail.SetClock(unscaled);
      }
    }

    /// <summary>
    /// Reset mode restarts the cloth when it becomes visible again; Off keeps simulating regardless
    /// of visibility.
    /// </summary>
    public void SetVisibilityCulling(bool enabled) {
      Cloth.SerializeData.cullingSettings.cameraCullingMode =
        enabled ? MagicaCloth2.CullingSettings.CameraCullingMode.Reset
          : MagicaCloth2.CullingSettings.CameraCullingMode.Off;
      Cloth.SetParameterChange();
      foreach (var detail in details) {
        detail.SetVisibilityCulling(enabled);
      }
    }

    // Replays follow a clip clock; a jump backwards or a large gap resets
    // the simulation.
    public void SampleReplay(float time) {
      // The first replay sample, any step backwards and any gap over 0.15 s reset the simulation:
      // 1.00 → 1.10 continues, 1.00 → 1.20 resets.
      if (!replay || time < lastReplayTime ||
          time - lastReplayTime > 15e-2f) {
        ResetSimulation();
      }
      // Sampling the same time twice means the replay is paused.
      replayPaused = replay && Mathf.Abs(time - lastReplayTime) < 1e-05f;
      lastReplayTime = time;
      replay = true;
    }

    public void ResetSimulation() {
      // ResetCount counts every reset, including those caused by teleports, replays and OnEnable.
      ResetCount++;
      RestoreRest();
      sampled = false;
      // Before the build completes there is no solver state to reset, only the bone poses.
      if (ready) {
        Cloth.ResetCloth(false);
      }
      foreach (var detail in details) {
        detail.ResetSimulation();
      }
    }

    // Restores the rest pose on both the rendered and the simulation bones.
    private void RestoreRest() {
      // Both trees use the same rest arrays because they have identical local layouts.
      for (var i = 0; i < Bones.Length; i++) {
        if (Bones[i] != null) {
          Bones[i].SetLocalPositionAndRotation(restPositions[i],
            restRotations[i]);
          if (simulationBones[i] != null) {
            simulationBones[i].SetLocalPositionAndRotation(restPositions[i],
              restRotations[i]);
          }
        }
      }
      // Pins then move to the current attachment pose instead of staying at bind rest.
      FollowAttachment();
    }

    // Mirrors this transform's local pose onto the simulation root.
    private void SyncSimulationRoot() {
      // A rig whose transform is the space source sits directly under the space, so its root needs
      // an identity pose. Every other root copies the rig's local pose under the mirrored parent.
      var identity = transform == SimulationSpace.Source &&
        !simulationOnDetailBone;
      simulationRoot.SetLocalPositionAndRotation(
        identity ? Vector3.zero : transform.localPosition,
        identity ? Quaternion.identity : transform.localRotation);
      simulationRoot.localScale =
        identity ? Vector3.one : transform.localScale;
    }

    // Moves the pinned bones to follow the attachment frame.
    private void FollowAttachment() {
      if (pinRestPoints == null) {
        return;
      }
      // Attachment movement since binding, as a matrix applied to rest points.
      var frame = attachment != null
        ? WearableFitPose.RelativeMatrix(attachment, transform) *
          attachmentBindInverse
        : Matrix4x4.identity;
      // Bone curves move their two frames and return all simulation bones to rest before animated
      // pins are placed, so pinned chains move only through the frames.
      if (boneInputFrame != null) {
        boneInputFrame.SetLocalPositionAndRotation(
          frame.GetColumn(3), frame.rotation);
        boneOutputFrame.SetLocalPositionAndRotation(
          frame.GetColumn(3), frame.rotation);
        for (var bone = 0; bone < simulationBones.Length; bone++) {
          simulationBones[bone].SetLocalPositionAndRotation(
            restPositions[bone], restRotations[bone]);
        }
        SamplePinAnimation();
        return;
      }
      // Cages move their whole frame, and SampleDrape carries cage positions back through it.
      if (cageFrame != null) {
        cageFrame.SetLocalPositionAndRotation(
          frame.MultiplyPoint3x4(Vector3.zero), frame.rotation);
      }
      if (ribbonAnimationPose) {
        for (var bone = 0; bone < simulationBones.Length; bone++) {
          simulationBones[bone].SetLocalPositionAndRotation(
            restPositions[bone], restRotations[bone]);
        }
      }
      foreach (var pin in fixedRoots) {
        var parent = boneParents[pin];
        // A pin whose parent is also pinned keeps its rest offset from that parent, since the
        // parent already carries the frame; moving it by the frame again would apply the movement
        // twice.
        if (parent >= 0 && Array.IndexOf(fixedRoots, parent) >= 0) {
          var local = pinRestPoints[pin] - pinRestPoints[parent];
          Bones[pin].SetLocalPositionAndRotation(local, Quaternion.identity);
          simulationBones[pin].SetLocalPositionAndRotation(
            local, Quaternion.identity);
        } else {
          // Otherwise the pin is placed at its rest point transformed by the frame, taking on the
          // frame's rotation.
          var point = frame.MultiplyPoint3x4(pinRestPoints[pin]);
          Bones[pin].SetLocalPositionAndRotation(point, frame.rotation);
          simulationBones[pin].SetLocalPositionAndRotation(
            point, frame.rotation);
        }
      }
    }

    // Copies the simulated poses onto the rendered bones after each step.
    private void SampleSimulation() {
      // Culled or unready rigs keep their last rendered pose.
      if (!Ready || Culled || !isActiveAndEnabled) {
        return;
      }
      using var hitch = Hitches.Measure("WearableRig.SampleSimulation");
      if (cageFilter != null) {
        SampleDrape();
      }
      // Local poses copy straight across because both trees share structure and their roots mirror
      // the same pose.
      for (var bone = 0; bone < Bones.Length; bone++) {
        Bones[bone].SetLocalPositionAndRotation(
          simulationBones[bone].localPosition,
          simulationBones[bone].localRotation);
      }
    }

    private void LateUpdate() {
      if (simulationRoot == null) {
        return;
      }
      using var hitch = Hitches.Measure("WearableRig.LateUpdate");
      // The simulation root follows the rig before pins move, so pins are placed in the current
      // frame.
      SyncSimulationRoot();
      // Details take their pause, wind, velocity and replay state from their owner every frame.
      if (DetailOwner != null) {
        Paused = DetailOwner.Paused;
        VelocityOverride = DetailOwner.VelocityOverride;
        AmbientWind = DetailOwner.AmbientWind;
        replay = DetailOwner.replay;
        replayPaused = DetailOwner.replayPaused;
        lastReplayTime = DetailOwner.lastReplayTime;
      }
      FollowAttachment();
      // Uses the delta matching the cloth's clock; bone curves without a cloth use unscaled time.
      var deltaTime = Cloth != null &&
        Cloth.SerializeData.updateMode == MagicaCloth2.ClothUpdateMode.Normal
          ? Time.deltaTime : Time.unscaledDeltaTime;
      // Replays pause on replayPaused; otherwise the owner's input pause applies, and Paused
      // always pauses.
      var paused = Paused || (replay ? replayPaused :
        appearance != null && appearance.input != null &&
        appearance.input.Paused);
      // Until the build completes only position tracking continues, so the first simulated frame
      // measures no velocity spike.
      if (!Ready || Cloth == null) {
        previousPosition = transform.position;
        return;
      }
      Cloth.SetTimeScale(paused ? 0 : 1);
      // A large jump is treated as a teleport.
      var moved = transform.position - previousPosition;
      // Moving more than 3 m in a frame counts as a teleport: the cloth resets and this frame's
      // velocity is zero.
      if (moved.sqrMagnitude > 9f) {
        ResetSimulation();
        moved = Vector3.zero;
      }
      // Velocity is zero on the first sample after a reset, and otherwise movement over time: 5 cm
      // in 1/60 s is 3 m/s.
      var velocity = VelocityOverride ??
        (sampled && deltaTime > 1e-05f ? moved / deltaTime : Vector3.zero);
      previousPosition = transform.position;
      sampled = true;
      var time = replay ? lastReplayTime :
        Cloth.SerializeData.updateMode == MagicaCloth2.ClothUpdateMode.Normal
          ? Time.time : Time.unscaledTime;
      // Air is wind plus ambient minus rig velocity, limited to 35 m/s.
      RelativeAir = Vector3.ClampMagnitude(
        WearableWind.Sample(transform.position, time) + AmbientWind -
        velocity, 35f);
      // RelativeAir is still updated while paused or culled, but no force is applied.
      if (paused || Culled || deltaTime <= 0) {
        return;
      }
      // Quadratic drag against the relative air, with a small flutter.
      var speed = RelativeAir.magnitude;
      if (speed > 0.01f) {
        var side = Vector3.Cross(RelativeAir.normalized, Vector3.up);
        // Drag grows with speed squared: 4 m/s at drag 0.025 gives 0.4 along the air. The sideways
        // flutter peaks at 4 × 0.025 × 0.8 = 0.08 and varies with time and world x.
        var force = RelativeAir * (speed * drag) + side *
          (Mathf.Sin(time * 17f + transform.position.x) * speed * drag *
            0.8f);
        // The force magnitude passed to AddForce is capped at 250.
        Cloth.AddForce(force, Mathf.Min(force.magnitude, 250f),
          MagicaCloth2.ClothForceMode.VelocityAddWithoutDepth);
      }
    }

    private void OnEnable() {
      if (Cloth != null) {
        Cloth.enabled = true;
      }
      // A build requested while inactive is queued now.
      if (buildRequested) {
        QueueClothBuild();
      }
      // A rig that was already built restarts from rest instead of continuing from its pre-disable
      // state.
      if (Ready && Cloth != null) {
        ResetSimulation();
      }
    }

    private void OnDisable() {
      // Stops a pending build coroutine; buildRequested remains set so OnEnable queues it again.
      if (buildQueued) {
        StopAllCoroutines();
        buildQueued = false;
      }
      if (Cloth != null) {
        if (Ready) {
          // A built cloth is frozen before its component is disabled.
          Cloth.SetTimeScale(0f);
        }
        Cloth.enabled = false;
      }
      sampled = false;
    }

    private void OnDestroy() {
      // Cleans up what remains even when ReleaseForRebuild never ran, such as destruction by the
      // scene.
      MagicaManager.afterDelayedDelegate -= SampleSimulation;
      if (Cloth != null) {
        Cloth.OnBuildComplete = null;
      }
      if (simulationRoot != null) {
        UnityEngine.Object.Destroy(simulationRoot.gameObject);
      }
      if (boneClothHost != null) {
        UnityEngine.Object.Destroy(boneClothHost.gameObject);
      }
      // A shared space belongs to its avatar and is left alone; only a space this rig created is
      // destroyed.
      if (ownsSimulationSpace && SimulationSpace != null) {
        UnityEngine.Object.Destroy(SimulationSpace.gameObject);
      }
      foreach (var mesh in ownedMeshes) {
        if (mesh != null) {
          UnityEngine.Object.Destroy(mesh);
        }
      }
    }
  }
}
