/*
 * Builds a standalone 3D replay of a recorded match under a stage root placed far from the origin,
 * and renders it into a RenderTexture for the UI or for video export. Build creates the court,
 * wizards, ember and camera once, and later positioning stays in stage-local coordinates. Seek and
 * PlacePlayhead move the playhead and call RenderPose, which poses everything from two
 * interpolated frames and then places the camera. Update advances the playhead while Playing,
 * unless an export or an outside driver owns the view. Exports either go to a background render
 * job that Update polls, or run in process: the WriteVideo coroutine renders frames, reads pixels
 * back synchronously or through a calibrated async GPU readback, and feeds an encoder, after which
 * RestoreExport puts back the camera, frame-rate settings and textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace Torrinex
{
public sealed class MatchReplayViewer : MonoBehaviour
{
    public MatchReplayData Data { get; private set; }
    public RenderTexture Texture { get; private set; }
    public float Position { get; private set; }
    public bool Exporting { get; private set; }
    public float ExportProgress { get; private set; }
    public string Notice { get; private set; } = "";

    /// <summary>
    /// Adds a RawImage that is not a raycast target, so the replay picture does not intercept
    /// pointer events on the UI beneath it; Resources.Load yields null when the material asset is
    /// absent, leaving the default UI material.
    /// </summary>
    public static RawImage CreatePicture(GameObject target, Texture texture = null)
    {
        var picture = target.AddComponent<RawImage>();
        picture.texture = texture;
        picture.raycastTarget = false;
        picture.material = Resources.Load<Material>("Materials/Color");
        return picture;
    }

    /// <summary>
    /// Resolves the frame under the playhead through Data.FrameAt, so it throws when read before
    /// Build has assigned Data.
    /// </summary>
    public MatchFrame Current => Data.frames[Data.FrameAt(Position)];
    public Transform Stage => stage == null ? null : stage.transform;
    /// <summary>
    /// Counts wizards whose GameObject is active; RenderPose switches them on or off per frame, so
    /// this follows the current frame, and it is 0 before Build.
    /// </summary>
    public int VisiblePlayers => players?.Count(p => p != null && p.gameObject.activeSelf) ?? 0;
    /// <summary>
    /// Null means exports fall back to DefaultVideoExportFolder through VideoExportFolder.
    /// </summary>
    public string ExportDirectory;
    public ReplayCameraMode Mode;
    public float Speed = 1f;
    public bool Playing = true;

    GameObject stage;
    Camera lens;
    CameraPreferences replayPreferences;
    bool replayFreestyle;
    WizardAppearance first, second;
    Transform ember;
    LineRenderer[] connections;
    Transform[] controlRings;
    /// <summary>
    /// Free-camera state, with angles in degrees; yaw and pitch also drive the orbit framing in
    /// RenderCamera's last branch, and MoveCamera keeps pitch within ±80.
    /// </summary>
    Vector3 freePosition = new Vector3(16f, 12f, -16f);
    float yaw = -28f, pitch = 24f;
    WizardAppearance[] players;
    Material replayMagic;
    /// <summary>
    /// One slot per goal, filled only when the replay uses pendulum hoops; RenderPose skips null
    /// slots.
    /// </summary>
    readonly PendulumHoop[] swings = new PendulumHoop[2];
    /// <summary>
    /// The next six lists run in parallel with one entry per energy well, added together in
    /// BuildForestGeometry and read by the same index in RenderPose.
    /// </summary>
    readonly List<Renderer> padGlows = new List<Renderer>();
    readonly List<Transform> padCrystals = new List<Transform>();
    readonly List<EnergyWellAtmosphere> padAtmospheres = new List<EnergyWellAtmosphere>();
    readonly List<Mesh> padChannelMeshes = new List<Mesh>();
    readonly List<int[]> padChannelIndices = new List<int[]>();
    /// <summary>
    /// Last channel count written to each well's mesh; it starts at -1 so the first RenderPose
    /// always writes the triangle range.
    /// </summary>
    readonly List<int> padChannelCounts = new List<int>();

    /// <summary>
    /// Profiler scopes around the four phases of Build, so each phase shows up separately in a
    /// capture.
    /// </summary>
    static readonly ProfilerMarker BuildGeometryMarker = new ProfilerMarker(MatchReplayViewerPerformance.BuildGeometry);
    static readonly ProfilerMarker BuildArenaMarker = new ProfilerMarker(MatchReplayViewerPerformance.BuildArena);
    static readonly ProfilerMarker BuildPlayersMarker = new ProfilerMarker(MatchReplayViewerPerformance.BuildPlayers);
    static readonly ProfilerMarker BuildPresentationMarker = new ProfilerMarker(MatchReplayViewerPerformance.BuildPresentation);
    ReplayVisualPlayback visualPlayback;
    /// <summary>
    /// Ascending indices of frames that carry visuals, which lets RenderVisuals binary-search them
    /// by time; Build and Rebind rebuild it.
    /// </summary>
    int[] visualFrames;
    ReplayAudioPlayback sound;
    CourtAudio court;
    /// <summary>
    /// Static registry of enabled viewers, filled by OnEnable and emptied by DismissSoundtrack;
    /// destroyed viewers compare equal to null under Unity's equality and are pruned by
    /// AnyExporting and AnyViewing.
    /// </summary>
    static readonly HashSet<MatchReplayViewer> open = new HashSet<MatchReplayViewer>();
    /// <summary>
    /// Number of DressPublicLook calls still running; PreparingLooks stays true while it is above
    /// zero.
    /// </summary>
    int pendingLooks;
    bool lookPreparationFailed;
    bool savingEditableReplay;
    /// <summary>
    /// While set, Update stops after resizing, playback is paused and the lens is disabled, so
    /// something outside this class decides when to render.
    /// </summary>
    bool directed;

    /// <summary>
    /// Maps the camera mode to a seat for audio: 0 for the first wizard, 1 for the second, -1 for
    /// every other mode.
    /// </summary>
    int SoundFocus => Mode == ReplayCameraMode.FirstWizard ? 0 : Mode == ReplayCameraMode.SecondWizard ? 1 : -1;

    /// <summary>
    /// Ignored while an in-process capture owns the viewport, because a mode change would alter the
    /// frames being exported.
    /// </summary>
    public void SetCamera(ReplayCameraMode mode)
    {
        if (RenderingHere) return;
        if (mode == ReplayCameraMode.Free && Mode != mode)
        {
            // Entering Free mode starts from the lens's current pose, so the view does not jump to
            // an old free position.
            freePosition = lens.transform.localPosition;
            var angles = lens.transform.localEulerAngles;
            yaw = angles.y;
            // DeltaAngle turns the 0–360 Euler x into a signed angle, e.g. 350 becomes -10, which
            // the ±80 clamp in MoveCamera needs.
            pitch = Mathf.DeltaAngle(0f, angles.x);
        }
        Mode = mode;
        RenderCamera();
    }

    /// <summary>
    /// True only in a wizard mode whose seat camera was recorded in the current frame; Broadcast
    /// and Free always give false.
    /// </summary>
    public bool RecordedPerspective => Mode == ReplayCameraMode.FirstWizard
        ? Current.firstCamera.recorded
        : Mode == ReplayCameraMode.SecondWizard && Current.secondCamera.recorded;

    public int LitPads
    {
        get
        {
            int lit = 0;
            foreach (var crystal in padCrystals)
                if (crystal != null && crystal.gameObject.activeSelf) lit++;
            return lit;
        }
    }

    public bool CopiedArenaArt { get; private set; }

    /// <summary>
    /// Must run once before any playback call, since every rendering method dereferences the
    /// objects created here.
    /// </summary>
    public void Build(MatchReplayData data, Courtyard world)
    {
        // Data is validated before any scene object is created, so a rejected replay leaves
        // nothing behind.
        MatchArchive.Validate(data);
        Data = data;
        replayPreferences = world.LocalWizard?.view?.Settings ?? CameraPreferences.Load();
        replayFreestyle = world.tuning.freestyle;
        stage = new GameObject("Replay Stage");
        // Every replay object is parented to this root and positioned in its local space, so only
        // this line fixes where the replay sits in the world.
        stage.transform.position = new Vector3(22000f, -10000f, 0f);
        // Court height is the largest of 6, the ceiling clamped to 6–100, and the goal diameter
        // plus 1; for example ceiling 4 with goalRadius 5 gives max(6, 6, 11) = 11.
        float h = Mathf.Max(6f, Mathf.Clamp(data.ceiling, 6f, 100f), data.goalRadius * 2f + 1f);
        bool bowl = ArenaFields.UsesBowl(ArenaFields.Clamp(data.field));
        // Geometry is built before the arena, so the forest branch's recomputed h is the height
        // the forest, kingdom and monolith arena builders receive.
        using (BuildGeometryMarker.Auto())
        {
            if (bowl) BuildForestGeometry();
            else BuildClassicGeometry();
        }

        // One material shared by every connection line; each ring's renderer.material call below
        // makes its own copy, which OnDestroy destroys.
        replayMagic = new Material(Shader.Find("Sprites/Default"));
        connections = new LineRenderer[data.PlayerCount];
        controlRings = new Transform[data.PlayerCount];
        for (int i = 0; i < data.PlayerCount; i++)
        {
            var line = new GameObject("Replay Connection").AddComponent<LineRenderer>();
            line.transform.SetParent(stage.transform, false);
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.sharedMaterial = replayMagic;
            line.startWidth = .09f;
            line.endWidth = .05f;
            connections[i] = line;
            // Each seat gets a ring tinted with its team colour; RenderPose moves it under that
            // wizard and enlarges it while the seat holds the ember.
            controlRings[i] = ShapeKit.RingMesh("Replay Control Ring", stage.transform, Vector3.zero, 1.15f, .12f, replayMagic, 64).transform;
            controlRings[i].localRotation = Quaternion.Euler(90f, 0f, 0f);
            controlRings[i].GetComponent<Renderer>().material.color = PlayerNameTags.TeamColor(Teams.TeamOf(i));
        }

        using (BuildArenaMarker.Auto())
        {
            // When the trials system copies arena visuals, the procedural arena builders below are
            // skipped.
            CopiedArenaArt = world.Trials?.CopyReplayArenaVisuals(data, stage.transform) != null;
            if (!CopiedArenaArt)
            {
                if (ArenaFields.Clamp(data.field) == ArenaField.Kingdom)
                {
                    if (MonolithLook.Enabled) world.Craft.BuildMonolithArena(stage.transform, h);
                    else world.Craft.BuildKingdomArena(stage.transform, h);
                }
                else if (bowl) world.Craft.BuildForestArena(stage.transform, h);
                else world.Craft.BuildArena(stage.transform, h);
            }
        }

        using (BuildPlayersMarker.Auto())
        {
            // One wizard per recorded seat; cloth and trim presets come from the matching live
            // seat, or from the local wizard when that seat is empty.
            players = new WizardAppearance[data.PlayerCount];
            for (int i = 0; i < players.Length; i++)
            {
                ReplayParticipant participant = data.Participant(i);
                players[i] = MakeWizard("Replay Wizard " + (i + 1), participant.look,
                    (world.Seat(i) ?? world.Wizard).appearance, participant.palette, participant.skin);
            }
            // Reading players[1] requires at least two seats; the first two wizards are the
            // subjects of the wizard camera modes.
            first = players[0];
            second = players[1];
        }

        using (BuildPresentationMarker.Auto())
        {
            ember = ShapeKit.Socket("Replay Ember", stage.transform, Vector3.zero);
            var emberVisual = ShapeKit.CloneGeneratedVisual(world.Ember.visual.gameObject, ember);
            emberVisual.name = "Ember Visual";
            emberVisual.transform.localPosition = Vector3.zero;
            // Removes every collider under the stage, including those on the cloned ember, so the
            // replay copy takes no part in physics; Destroy takes effect at the end of the frame.
            foreach (var collider in stage.GetComponentsInChildren<Collider>()) Destroy(collider);
            var rig = new GameObject("Replay Camera", typeof(Camera));
            rig.transform.SetParent(stage.transform, false);
            lens = rig.GetComponent<Camera>();
            lens.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            lens.clearFlags = CameraClearFlags.Skybox;
            lens.nearClipPlane = .08f;
            lens.farClipPlane = bowl ? 500 : 160;
            lens.fieldOfView = 65f;
            // The texture is at least 1280 wide and keeps the screen's aspect ratio, e.g. a
            // 1024×768 screen gives 1280×960; ResizeForDisplay later fits it to its RectTransform.
            int width = Mathf.Max(1280, Screen.width);
            int height = Mathf.RoundToInt((float)width * Screen.height / Mathf.Max(1, Screen.width));
            Texture = new RenderTexture(width, height, 24) { antiAliasing = 2 };
            Texture.Create();
            lens.targetTexture = Texture;
            // Collects the indices of frames with visuals for RenderVisuals' binary search.
            visualFrames = Enumerable.Range(0, Data.frames.Count)
                .Where(i => Data.frames[i].visuals != null)
                .ToArray();
            visualPlayback = new ReplayVisualPlayback(stage.transform, first, second, ember, world, data);
            court = world.GetComponent<CourtAudio>();
            sound = new ReplayAudioPlayback(gameObject, court, data);
            // Seek runs last because posing reads the playback objects, sound and camera created
            // just above.
            Seek(0f);
        }

        void Box(string name, Vector3 at, Vector3 size, Material material) =>
            ShapeKit.Box(name, stage.transform, at, size, material, false);

        void BuildForestGeometry()
        {
            // Forest fields replace the court height with the field's own value before any arena
            // is built.
            h = ForestField.CourtHeight(data.ceiling, data.goalRadius);
            Box("Replay Floor", new Vector3(0f, -.1f, 4f),
                new Vector3(ForestField.HalfWidth * 2f + 2f, .2f, ForestField.HalfLength * 2f + 2f),
                ArenaFields.Clamp(data.field) == ArenaField.Kingdom
                    ? MonolithLook.Enabled ? world.Craft.MonolithFloor : world.Craft.KingdomFloor
                    : world.Craft.ForestFloor);
            // The midline inlay stops short of the full width by 13 units in total.
            Box("Replay Midline", new Vector3(0f, .02f, 4f), new Vector3(ForestField.HalfWidth * 2f - 11f - 2f, .02f, .14f), world.Craft.Inlay);
            for (int slot = 0; slot < 2; slot++)
                BuildGoal(slot, ForestField.Goal(slot, data.goalRadius));
            // Without pads the well lists stay empty, so RenderPose's pad loop does nothing.
            if (!data.pads) return;
            foreach (var (at, major) in ForestField.Wells(data.padLayout == 0))
            {
                var (glow, crystal) = EnergyWell.Dress(
                    ShapeKit.Socket(major ? "Major Energy Well" : "Energy Well", stage.transform, at), major, world.Craft, world.water);
                padGlows.Add(glow);
                padCrystals.Add(crystal);
                var mesh = glow.GetComponent<MeshFilter>().sharedMesh;
                padChannelMeshes.Add(mesh);
                padChannelIndices.Add(mesh.triangles);
                // A -1 sentinel means no channel count has been applied to this well's mesh yet.
                padChannelCounts.Add(-1);
                padAtmospheres.Add(new EnergyWellAtmosphere(crystal.parent, major, world.Craft));
            }
        }

        void BuildClassicGeometry()
        {
            // Classic court: a 62×77 floor centred at z=4, with walls at z=-34 and z=42 and side
            // walls at x=±30.5, each h tall.
            Box("Replay Floor", new Vector3(0f, -.1f, 4f), new Vector3(62f, .2f, 77f), world.ground);
            Box("Replay Centre", new Vector3(0f, .02f, 0f), new Vector3(14f, .2f, 8f), world.ground);
            Box("Replay South Wall", new Vector3(0f, h / 2f, -34f), new Vector3(62f, h, .7f), world.stoneLight);
            Box("Replay North Wall", new Vector3(0f, h / 2f, 42f), new Vector3(62f, h, .7f), world.stoneLight);
            foreach (float side in new[] { -1f, 1f })
                Box("Replay Side Wall", new Vector3(side * 30.5f, h / 2f, 4f), new Vector3(.7f, h, 77f), world.stoneLight);
            Box("Replay Midline", new Vector3(0f, .14f, 4f), new Vector3(60f, .02f, .12f), world.Craft.Inlay);
            for (int slot = 0; slot < 2; slot++)
                BuildGoal(slot, new Vector3(0f, data.goalRadius + .4f, slot == 0 ? 28 : -20));
        }

        void BuildGoal(int slot, Vector3 goal)
        {
            var root = ShapeKit.Socket("Replay Goal", stage.transform, goal);
            // Slot 0 faces -z and slot 1 faces +z.
            root.localRotation = Quaternion.LookRotation(slot == 0 ? Vector3.back : Vector3.forward);
            var enamel = world.Craft.GoalEnamel(slot);
            // Out-of-range hoop values are clamped into the three known modes.
            var hoops = (HoopMode)Mathf.Clamp(data.hoops, 0, 2);
            GoalVisual.Build(root, data.goalRadius, goal.y, enamel, world.stoneLight, hoops != HoopMode.Pendulum);
            // The pendulum goal is raised 2.5 units and gets no trio rings, hence the early
            // return.
            if (hoops == HoopMode.Pendulum)
            {
                root.localPosition += Vector3.up * 2.5f;
                var swing = root.gameObject.AddComponent<PendulumHoop>();
                // The hoop component stays disabled, so it never moves on its own; RenderPose
                // places it from the interpolated match clock, which keeps it in step when
                // scrubbing.
                swing.enabled = false;
                swing.rest = root.position;
                // The pivot sits goalRadius + 12 above the rest position, swinging with a 7 s
                // period and a 38° amplitude.
                swing.pivot = root.position + Vector3.up * (data.goalRadius + 12f);
                swing.period = 7f;
                swing.amplitude = 38f;
                swing.phase = HoopRigs.PendulumPhase(slot);
                swings[slot] = swing;
                return;
            }
            // Trio mode adds extra rings beside the goal, positioned from the offsets that
            // HoopRigs.Trio supplies.
            if (hoops == HoopMode.Trio)
                foreach (var (offset, lift, radius, index) in HoopRigs.Trio(data.goalRadius))
                    HoopRigs.TrioRing(root, root.position + root.right * offset + Vector3.up * lift, radius, index,
                        lift + goal.y, enamel, world.stoneLight, world.Craft.Inlay);
        }
    }

    /// <summary>
    /// Creates a disabled wizard appearance, so only replay posing drives it.
    /// </summary>
    WizardAppearance MakeWizard(string name, string[] look, WizardAppearance source, int palette, string skin)
    {
        var wizard = ShapeKit.Socket(name, stage.transform, Vector3.zero).gameObject.AddComponent<WizardAppearance>();
        wizard.enabled = false;
        wizard.clothPresets = source.clothPresets;
        wizard.trimPresets = source.trimPresets;
        wizard.Build(null);
        wizard.SetPresentationPalette(palette);
        // Applies at once the first 12 look ids already in the store and drops ids it cannot
        // resolve; DressPublicLook may later replace the look with downloaded content.
        if (look != null)
            wizard.Wardrobe.SetLook(look.Take(12).Select(id => OddmentStore.Current.Find(id)).Where(i => i != null).ToArray(), false);
        wizard.Wardrobe.SetSkin(WizardSkin.Parse(skin));
        // Not awaited, so Build goes on while the look downloads; progress shows through
        // PreparingLooks and LookPreparationFailed.
        DressPublicLook(wizard, look);
        return wizard;
    }

    /// <summary>
    /// True while any dressing call is still running, or while any downloaded visual or wearable
    /// rig under a wizard, including inactive ones, is neither ready nor failed.
    /// </summary>
    public bool PreparingLooks => pendingLooks > 0 || (players != null && players.Where(p => p != null).Any(p =>
        p.GetComponentsInChildren<DownloadedShopVisual>(true).Any(v => !v.Ready && !v.Failed) ||
        p.GetComponentsInChildren<WearableRig>(true).Any(r => !r.Ready && !r.Failed)));

    /// <summary>
    /// Sticky: once DressPublicLook sets the flag it stays true, and it is also true whenever any
    /// visual or rig reports failure.
    /// </summary>
    public bool LookPreparationFailed
    {
        get => lookPreparationFailed || (players != null && players.Where(p => p != null).Any(p =>
            p.GetComponentsInChildren<DownloadedShopVisual>(true).Any(v => v.Failed) ||
            p.GetComponentsInChildren<WearableRig>(true).Any(r => r.Failed)));
        private set => lookPreparationFailed = value;
    }

    /// <summary>
    /// After each await the viewer, the wizard or the stage may already be destroyed; Unity's null
    /// equality catches the first two, and callers return without touching them.
    /// </summary>
    bool StillDressing(WizardAppearance appearance) => this != null && appearance != null && stage != null;

    /// <summary>
    /// The counter goes up before the first await and down in finally, even on an early return, so
    /// PreparingLooks always settles; every exception is caught here, which matters because an
    /// async void method cannot pass one to its caller.
    /// </summary>
    async void DressPublicLook(WizardAppearance appearance, string[] look)
    {
        if (look == null || look.Length == 0) return;
        pendingLooks++;
        try
        {
            try
            {
                // Catalog checks run only for the PlayFab store; with any other store these checks
                // are skipped.
                var shop = OddmentStore.Current as PlayFabShopInventory;
                if (shop != null)
                    foreach (var id in look.Where(id => id != null && !id.StartsWith("publish:")).Distinct().Take(12))
                    {
                        // Ids are deduplicated before the first 12 are taken; a missing id fails
                        // the whole look only when it starts with "shop:", and other missing ids
                        // are tolerated.
                        if (await shop.Catalog.Resolve(id) == null && id.StartsWith("shop:"))
                            throw new IOException("A recorded wearable is missing from the catalog.");
                        if (!StillDressing(appearance)) return;
                    }
                // Unresolvable ids are dropped again here, as in MakeWizard.
                var items = look.Take(12).Select(id => OddmentStore.Current.Find(id)).Where(i => i != null).ToList();
                using (var delivery = new CollectionDelivery(null))
                {
                    // Preparation must succeed before the look is applied; a false result is
                    // turned into a failure notice through the catch below.
                    if (!await delivery.Prepare(items, ContentPriority.ActivePreview))
                        throw new IOException("Wearable content could not be prepared.");
                }
                if (!StillDressing(appearance)) return;
                // A published cast is fetched only when the store does not already have that id
                // installed.
                var cast = PublicCastToFetch(look, id => OddmentStore.Current.Find(id) != null);
                if (cast != null && SyrinorCloud.Enabled)
                {
                    // Substring(8) strips the eight-character "publish:" prefix, leaving the id
                    // that the regex in PublicCastToFetch validated.
                    var published = await SyrinorCloud.PublicItem(cast.Substring(8));
                    if (!StillDressing(appearance)) return;
                    // Any cast-slot item already in the list is removed, so the downloaded one
                    // replaces it rather than both being kept.
                    items.RemoveAll(i => i.slot == "cast");
                    items.Add(published);
                }
                appearance.Wardrobe.SetLook(WardrobeSets.Resolve(items), false);
            }
            catch (Exception)
            {
                if (StillDressing(appearance))
                {
                    LookPreparationFailed = true;
                    Notice = "A wizard look could not be prepared for this replay.";
                }
            }
        }
        finally { pendingLooks--; }
    }

    /// <summary>
    /// Returns the first of the first 12 ids that exactly matches "publish:" plus letters, digits
    /// or hyphens and is not installed; e.g. ["hat:1", "publish:ab-12"] with nothing installed
    /// gives "publish:ab-12", and a null look gives null.
    /// </summary>
    public static string PublicCastToFetch(string[] look, Func<string, bool> installed) =>
        look?.Take(12).FirstOrDefault(id => id != null && Regex.IsMatch(id, "^publish:[0-9A-Za-z-]+$") && !installed(id));

    public static bool AnyExporting
    {
        get
        {
            // Destroyed viewers are pruned before the query so they are not asked for their state.
            open.RemoveWhere(v => v == null);
            return open.Any(v => v.Exporting);
        }
    }

    public static bool AnyViewing
    {
        get
        {
            open.RemoveWhere(v => v == null);
            return open.Any(v => v.isActiveAndEnabled && v.Data != null);
        }
    }

    /// <summary>
    /// A user seek silences audio before moving; continuous playback in Update instead uses
    /// PlacePlayhead followed by sound.Advance.
    /// </summary>
    public void Seek(float seconds)
    {
        sound?.Silence();
        PlacePlayhead(seconds);
    }

    /// <summary>
    /// Clamps to [0, Duration] and re-poses the whole scene.
    /// </summary>
    void PlacePlayhead(float seconds)
    {
        Position = Mathf.Clamp(seconds, 0f, Data.Duration);
        RenderPose();
    }

    /// <summary>
    /// Pauses and moves one sixtieth of a second per unit of direction, e.g. -1 from 2.0 s lands at
    /// about 1.983 s.
    /// </summary>
    public void StepFrame(int direction)
    {
        Playing = false;
        Seek(Position + direction / 60f);
    }

    /// <summary>
    /// Jumps to three seconds before the next or previous goal, floored at 0.
    /// </summary>
    public void Goal(int direction)
    {
        var goals = Data.report.moments.Where(m => m.kind == MatchMoment.Goal);
        // The 0.15 s margin lets repeated presses move past the goal just jumped to: after jumping
        // to 9.0 s for a goal at 12 s, the next goal must start after 9.15 s.
        MatchMoment target = direction > 0
            ? goals.FirstOrDefault(m => Mathf.Max(0f, m.time - 3f) > Position + .15f)
            : goals.LastOrDefault(m => Mathf.Max(0f, m.time - 3f) < Position - .15f);
        if (target != null) Seek(Mathf.Max(0f, target.time - 3f));
    }

    /// <summary>
    /// Ignored during an in-process capture; with no look input it does nothing, except that Free
    /// mode still applies movement.
    /// </summary>
    public void MoveCamera(Vector2 look, Vector3 movement, float dt)
    {
        if (RenderingHere) return;
        // Orbit and wizard modes accept look input too, since yaw and pitch also feed the orbit
        // branch of RenderCamera.
        if (look == Vector2.zero && (Mode != ReplayCameraMode.Free || movement == Vector3.zero)) return;
        yaw += look.x;
        // Subtracting look.y means positive input tilts the view up; the clamp keeps pitch within
        // ±80° so the view never flips over.
        pitch = Mathf.Clamp(pitch - look.y, -80f, 80f);
        if (Mode == ReplayCameraMode.Free)
            freePosition += Quaternion.Euler(pitch, yaw, 0f) * movement * dt * 15f;
        RenderCamera();
    }

    /// <summary>
    /// Export polling comes first and runs even before Build, so background job state keeps
    /// reaching the UI.
    /// </summary>
    void Update()
    {
        // Copies the background job's progress, notice and result into this viewer's properties.
        PollBackgroundExport();
        if (Data == null || RenderingHere) return;
        ResizeForDisplay();
        // A directed viewer still resizes its texture but neither plays nor renders here.
        if (directed) return;
        if (Playing)
        {
            float previous = Position;
            // Unscaled time keeps playback running at Speed regardless of Time.timeScale.
            PlacePlayhead(Position + Time.unscaledDeltaTime * Speed);
            sound?.Advance(previous, Position, SoundFocus);
            // Playback stops by itself at the end of the replay.
            if (Position >= Data.Duration) Playing = false;
        }
        else RenderCamera();
        // Audio keeps ticking while playing and also once the end is reached.
        sound?.Tick(Playing || Position >= Data.Duration, Position, SoundFocus);
    }

    /// <summary>
    /// Poses the scene at the playhead by blending frame a, the one FrameAt returns, with frame b,
    /// the next one clamped to the last frame, using weight t.
    /// </summary>
    void RenderPose()
    {
        int index = Data.FrameAt(Position);
        MatchFrame a = Data.frames[index];
        // At the last frame a and b are the same frame, so the blend holds still.
        MatchFrame b = Data.frames[Mathf.Min(index + 1, Data.frames.Count - 1)];
        float t = a.BlendTo(b, Position);
        for (int i = 0; i < players.Length; i++)
        {
            // Activation follows frame a only; a seat that leaves in frame b is held at its
            // frame-a pose instead of being blended toward missing data.
            players[i].gameObject.SetActive(a.Active(i));
            if (a.Active(i)) players[i].ApplyReplayPose(a.Pose(i), b.Active(i) ? b.Pose(i) : a.Pose(i), t);
        }
        ember.localPosition = Vector3.Lerp(a.ember, b.ember, t);
        ember.localRotation = Quaternion.Slerp(a.emberRotation, b.emberRotation, t);
        foreach (var swing in swings)
            if (swing != null) swing.Place(Mathf.Lerp(a.matchElapsed, b.matchElapsed, t));
        // At most 32 wells are handled, because their spent flags come from a 32-bit mask in which
        // a set bit i means well i is spent.
        for (int i = 0; i < padGlows.Count && i < 32; i++)
        {
            bool ready = ((int)a.padsSpent & 1 << i) == 0;
            // A ready well shows all 12 channels; a spent one shows floor(recharge × 12 / 100),
            // e.g. 40 % recharge gives 4 channels.
            int channels = ready ? 12 : Mathf.FloorToInt(a.PadRecharge(i) * 12 / 100f);
            if (channels != padChannelCounts[i])
            {
                // Each channel is 6 triangle indices, two triangles, so 4 channels keep the first
                // 24 indices; the mesh is rewritten only when the count changes.
                padChannelMeshes[i].SetTriangles(padChannelIndices[i], 0, channels * 6, 0, false, 0);
                padChannelCounts[i] = channels;
            }
            if (padGlows[i] != null) padGlows[i].enabled = channels > 0;
            if (padCrystals[i] != null) padCrystals[i].gameObject.SetActive(ready);
            padAtmospheres[i].PresentReplay(ready, Position);
        }
        for (int i = 0; i < players.Length; i++)
        {
            var wizard = players[i];
            // Newer frames carry a seats array; older ones only have first/second fields, counted
            // as held only when magic was recorded.
            bool held = a.Active(i) && (a.seats != null && a.seats.Length > i
                ? a.seats[i].held
                : a.magicRecorded && (i == 0 ? a.firstHeld : a.secondHeld));
            bool braking = a.seats != null && a.seats.Length > i ? a.seats[i].braking : i == 0 ? a.firstBraking : a.secondBraking;
            controlRings[i].gameObject.SetActive(a.Active(i));
            // Lines for seats 0 and 1 show only when the replay has no visual frames; seats 2 and
            // up show whenever they hold.
            connections[i].enabled = held && (i >= 2 || visualFrames.Length == 0);
            // A braking seat draws its line in white; otherwise the line takes the team colour.
            connections[i].startColor = connections[i].endColor = braking ? Color.white : PlayerNameTags.TeamColor(Teams.TeamOf(i));
            // Both ends are converted to stage-local space, because the lines use local
            // coordinates.
            connections[i].SetPosition(0, stage.transform.InverseTransformPoint(wizard.CastingHand.position));
            connections[i].SetPosition(1, ember.localPosition);
            controlRings[i].localPosition = wizard.transform.localPosition + Vector3.up * .15f;
            controlRings[i].localScale = Vector3.one * (held ? 1.25f : 1f);
        }
        RenderVisuals();
        RenderCamera(a, b, t);
    }

    /// <summary>
    /// Camera-only update used while paused and by SetCamera and MoveCamera; it recomputes the same
    /// a, b, t as RenderPose without re-posing the scene.
    /// </summary>
    void RenderCamera()
    {
        int index = Data.FrameAt(Position);
        MatchFrame a = Data.frames[index];
        MatchFrame b = Data.frames[Mathf.Min(index + 1, Data.frames.Count - 1)];
        float t = a.BlendTo(b, Position);
        RenderCamera(a, b, t);
    }

    /// <summary>
    /// Places the lens for the current mode from frames a and b blended by t.
    /// </summary>
    void RenderCamera(MatchFrame a, MatchFrame b, float t)
    {
        // Field of view resets to 65 on every call, and only branches that set their own value
        // change it.
        lens.fieldOfView = 65f;
        Vector3 focus = Mode == ReplayCameraMode.FirstWizard ? first.transform.localPosition + Vector3.up
            : Mode == ReplayCameraMode.SecondWizard ? second.transform.localPosition + Vector3.up
            : ember.localPosition;
        if (Mode == ReplayCameraMode.Free)
        {
            lens.transform.localPosition = freePosition;
            lens.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
        }
        else if (a.Victory)
        {
            // Victory frames override every mode except Free and use the recorded victory camera,
            // held at frame a's pose if b is no longer a victory frame.
            ReplayCameraPose from = a.victoryCamera;
            ReplayCameraPose to = b.Victory ? b.victoryCamera : from;
            lens.transform.localPosition = Vector3.Lerp(from.position, to.position, t);
            lens.transform.localRotation = Quaternion.Slerp(from.rotation, to.rotation, t) * ReplayLook.Step();
            lens.fieldOfView = Mathf.Lerp(from.fieldOfView, to.fieldOfView, t);
        }
        else if (Mode == ReplayCameraMode.Broadcast)
        {
            // Seats with even indices form one side and odd indices the other, counting only seats
            // active in frame a.
            var even = players.Where((p, i) => i % 2 == 0 && a.Active(i)).ToArray();
            var odd = players.Where((p, i) => i % 2 == 1 && a.Active(i)).ToArray();
            // The broadcast camera is framed from both sides' centroids and the ember.
            CourtCameraPoses.Broadcast(Centre(even), Centre(odd), ember.localPosition, out Vector3 position, out Vector3 aim);
            lens.transform.localPosition = position;
            lens.transform.LookAt(stage.transform.position + aim);
            lens.transform.localRotation *= ReplayLook.Step();
        }
        else if (Mode == ReplayCameraMode.FirstWizard || Mode == ReplayCameraMode.SecondWizard)
        {
            // A recorded seat camera is replayed as recorded and returns early, so Contain is not
            // applied to it.
            bool firstSeat = Mode == ReplayCameraMode.FirstWizard;
            ReplayCameraPose from = firstSeat ? a.firstCamera : a.secondCamera;
            ReplayCameraPose to = firstSeat ? b.firstCamera : b.secondCamera;
            // If frame b has no recorded camera, frame a's pose is held rather than blended toward
            // an unrecorded pose.
            if (from.recorded)
            {
                lens.transform.localPosition = Vector3.Lerp(from.position, to.recorded ? to.position : from.position, t);
                lens.transform.localRotation = Quaternion.Slerp(from.rotation, to.recorded ? to.rotation : from.rotation, t) * ReplayLook.Step();
                lens.fieldOfView = Mathf.Lerp(from.fieldOfView, to.recorded ? to.fieldOfView : from.fieldOfView, t);
                return;
            }
            var wizard = firstSeat ? first : second;
            // With no recorded camera the view is rebuilt from camera preferences taken at Build,
            // or loaded now if none were captured.
            var preferences = replayPreferences ?? CameraPreferences.Load();
            FreestyleChasePreferences chase = preferences.chase;
            // Freestyle replays use the chase settings, including the shoulder offset; otherwise
            // the regular distance, height and angle apply, with no sideways offset.
            float distance = replayFreestyle ? chase.distance : preferences.distance;
            float height = replayFreestyle ? chase.height : preferences.height;
            var orbit = Quaternion.Euler(replayFreestyle ? chase.angle : preferences.angle, wizard.transform.localEulerAngles.y, 0f);
            lens.transform.localPosition = wizard.transform.localPosition + Vector3.up * height +
                orbit * new Vector3(replayFreestyle ? chase.shoulder : 0f, 0f, -distance);
            lens.transform.localRotation = orbit * ReplayLook.Step();
            lens.fieldOfView = replayFreestyle ? chase.fieldOfView : preferences.fieldOfView;
        }
        else
        {
            // Orbit mode: 8 units back from the focus along the yaw/pitch direction, then aimed at
            // the focus.
            lens.transform.localPosition = focus + Quaternion.Euler(pitch, yaw, 0f) * new Vector3(0f, 0f, -8f);
            lens.transform.LookAt(stage.transform.position + focus);
        }
        // Every branch that reaches this line gets its position clamped into the recorded court.
        lens.transform.localPosition = Contain(lens.transform.localPosition);

        // An empty side falls back to the ember's position, which keeps the broadcast framing
        // defined when a team has no active seats.
        Vector3 Centre(WizardAppearance[] team) => team.Length == 0
            ? ember.localPosition
            : team.Aggregate(Vector3.zero, (sum, p) => sum + p.transform.localPosition) / team.Length;
    }

    /// <summary>
    /// Blends the two visual frames around the playhead; frames without visuals are skipped by
    /// searching visualFrames rather than all frames.
    /// </summary>
    void RenderVisuals()
    {
        if (visualPlayback == null || visualFrames.Length == 0) return;
        // Finds the last visual frame whose time is at or before the playhead; before the first
        // one it stays at index 0.
        int low = 0, high = visualFrames.Length - 1;
        while (low < high)
        {
            // Rounding mid up keeps low = mid from looping forever; e.g. times [0, 1, 2] with
            // Position 1.5 end at low = 1.
            int mid = (low + high + 1) / 2;
            if (Data.frames[visualFrames[mid]].time <= Position) low = mid;
            else high = mid - 1;
        }
        // b is the next visual frame, clamped to the last, and its time gap is passed on with the
        // blend weight.
        MatchFrame a = Data.frames[visualFrames[low]];
        MatchFrame b = Data.frames[visualFrames[Mathf.Min(low + 1, visualFrames.Length - 1)]];
        float t = a.BlendTo(b, Position);
        visualPlayback.SetTime(Position);
        visualPlayback.Apply(a.visuals, b.visuals, t, b.time - a.time);
    }

    /// <summary>
    /// Matches the preview texture to the on-screen rect, scaled by the canvas, whenever it is not
    /// exporting.
    /// </summary>
    void ResizeForDisplay()
    {
        // Skipped during any export, so the capture resolution is never changed mid-render.
        if (Exporting || Texture == null || !TryGetComponent(out RectTransform rect)) return;
        Vector2 size = rect.rect.size;
        if (size.x <= 0f || size.y <= 0f) return;
        float aspect = size.x / size.y;
        // Width is the rect width times the canvas scale, clamped to 640–2560, and height follows
        // the aspect: an 800×450 rect at scale 1.5 gives 1200×675.
        int width = Mathf.Clamp(Mathf.RoundToInt(size.x * (GetComponentInParent<Canvas>()?.scaleFactor ?? 1f)), 640, 2560);
        int height = Mathf.Max(1, Mathf.RoundToInt(width / aspect));
        if (Texture.width == width && Texture.height == height) return;
        // The texture is released before its size changes and then recreated, and the lens is
        // pointed at it again.
        Texture.Release();
        Texture.width = width;
        Texture.height = height;
        Texture.Create();
        lens.targetTexture = Texture;
    }

    /// <summary>
    /// Synchronous render for callers that drive the view themselves, for example while Directed.
    /// </summary>
    public void RenderNow()
    {
        ResizeForDisplay();
        lens.Render();
    }

    /// <summary>
    /// Saves the chosen range as an editable replay file rather than a video; a second call is
    /// ignored while a save is running.
    /// </summary>
    public async void ExportReplay(float from, float to)
    {
        // Each save gets a fresh support id, so a failure notice can be matched to this attempt.
        if (savingEditableReplay) return;
        ExportSupportId = Guid.NewGuid().ToString("N");
        LastExportErrorCode = null;
        savingEditableReplay = true;
        Notice = "Saving the editable replay…";
        try
        {
            var saved = await MatchArchive.SaveAsync(Data.Clip(from, to), Path.Combine(MatchArchive.Folder, Courtyard.DisplayName));
            Notice = "Saved the editable replay " + Path.GetFileName(saved);
        }
        catch (Exception ex)
        {
            // Permission errors are reported as a denied folder; every other error counts as a
            // failed save.
            FailExport(ex is UnauthorizedAccessException ? ReplayRenderJobFault.FolderDenied : ReplayRenderJobFault.SaveFailed, ex.ToString());
        }
        finally { savingEditableReplay = false; }
    }

    /// <summary>
    /// Setting true also stops playback and silences audio; the lens is re-enabled only when the
    /// flag is cleared.
    /// </summary>
    public bool Directed
    {
        get => directed;
        set
        {
            directed = value;
            if (lens != null) lens.enabled = !value;
            if (value)
            {
                Playing = false;
                sound?.Silence();
            }
        }
    }

    public bool Forest => Data != null && ArenaFields.UsesBowl(ArenaFields.Clamp(Data.field));

    /// <summary>Replay geometry lives under a far-away stage root, so framing uses the recorded field geometry to keep the camera inside the court.</summary>
    public Vector3 Contain(Vector3 local) =>
        CourtCameraPoses.Contain(local, Forest, Data != null ? ForestField.CourtHeight(Data.ceiling, Data.goalRadius) : 0f);

    /// <summary>
    /// Swaps in another replay of the same field while keeping the built stage and wizards.
    /// </summary>
    public void Rebind(MatchReplayData data)
    {
        // Refused during an export, because the capture reads Data on every frame.
        if (Exporting) throw new InvalidOperationException("The physical replay cannot be swapped while it is sealing a redacted take.");
        // The field check compares against the replay that is loaded now, before Data is replaced,
        // and at least two frames are required.
        if (data == null || data.frames.Count < 2 || ArenaFields.Clamp(data.field) != ArenaFields.Clamp(Data.field))
            throw new ArgumentException("A redacted replay must use the same deployment field.");
        Data = data;
        visualFrames = Enumerable.Range(0, Data.frames.Count)
            .Where(i => Data.frames[i].visuals != null)
            .ToArray();
        Seek(0f);
    }

    /// <summary>
    /// Renders one frame of a cinematic edit: the shot chooses both the replay time and the camera.
    /// </summary>
    public void RenderCinematicFrame(ReplayCinematic edit, float outputTime)
    {
        if (!isActiveAndEnabled || stage == null || !stage.activeInHierarchy)
            throw new InvalidOperationException("The physical manuscript can only drive an active 3D replay viewport.");
        // frac is the position within the shot that At reports, used for both the replay time and
        // the camera key.
        CinematicShot shot = edit.At(outputTime, out float frac);
        Seek(shot.ReplayTime(frac));
        CinematicCameraKey camera = shot.CameraAt(frac);
        // Only seats 2 and up that are currently active can be featured; anything else falls back
        // to the first wizard.
        Transform featured = shot.featuredSeat >= 2 && shot.featuredSeat < players.Length && players[shot.featuredSeat].gameObject.activeSelf
            ? players[shot.featuredSeat].transform
            : first.transform;
        CinematicFraming.Pose(shot, camera, featured.localPosition, second.transform.localPosition, ember.localPosition, Contain,
            out Vector3 local, out Vector3 aim);
        // A camera whose aim equals its position has no forward direction, so the frame is
        // rejected rather than rendered with an undefined rotation.
        Vector3 forward = aim - local;
        if (forward.sqrMagnitude < .0001f)
            throw new InvalidDataException("The physical manuscript cannot aim the 3D replay camera at its own lens: " + shot.name);
        lens.transform.localPosition = local;
        // Roll is applied around the view axis; the ReplayLook step is left out during exports.
        lens.transform.localRotation = Quaternion.LookRotation(forward) * Quaternion.Euler(0f, 0f, camera.roll) *
            (Exporting ? Quaternion.identity : ReplayLook.Step());
        lens.fieldOfView = camera.fov;
        lens.Render();
    }

    /// <summary>
    /// Validates the edit against this replay's duration and snapshots it before any export work
    /// starts.
    /// </summary>
    public void ExportCinematic(ReplayCinematic edit)
    {
        if (Exporting) return;
        // The JSON round trip builds a separate instance from the edit's serialized fields, so
        // later changes to the caller's object do not reach the export.
        try { edit.Validate(Data.Duration); edit = JsonUtility.FromJson<ReplayCinematic>(JsonUtility.ToJson(edit)); }
        catch (Exception ex) { Notice = "The edit no longer matches a valid take: " + ex.Message; return; }
        BeginExport(0f, edit.Duration, edit.width, edit.height, edit.fps, ReplayVideoEncoder.VideoFormat.Mp4, edit);
    }

    public string LastExportPath { get; private set; }
    public string LastExportErrorCode { get; private set; }
    public string ExportSupportId { get; private set; }
    public string ExportLabel { get; private set; } = "4K60";
    public bool BackgroundExport => backgroundExport?.Active == true;
    /// <summary>True only when the in-process capture path owns this viewport.</summary>
    public bool RenderingHere => Exporting && !BackgroundExport;
    ReplayRenderJob backgroundExport;

    /// <summary>
    /// Mirrors the background job into this viewer's public state.
    /// </summary>
    void PollBackgroundExport()
    {
        if (backgroundExport == null) return;
        Exporting = backgroundExport.Active;
        ExportProgress = backgroundExport.progress;
        Notice = backgroundExport.message;
        LastExportPath = backgroundExport.output;
        LastExportErrorCode = backgroundExport.errorCode;
        ExportSupportId = backgroundExport.id;
        // The reference is dropped once the job is inactive, but the last progress, path and error
        // stay readable.
        if (!Exporting) backgroundExport = null;
    }

    /// <summary>
    /// Applies the job's camera first, so exports rendered in this process use the job's framing;
    /// the job id becomes the support id.
    /// </summary>
    public void StartRenderJob(ReplayRenderJob job)
    {
        Mode = job.camera;
        freePosition = job.position;
        yaw = job.yaw;
        pitch = job.pitch;
        BeginExport(job.from, job.to, job.width, job.height, job.fps, job.format, job.hasCinematic ? job.cinematic : null, job.id);
    }

    /// <summary>
    /// Keeps the fault code for callers and shows the message that ReplayExportFailure.Record
    /// returns.
    /// </summary>
    void FailExport(string code, string detail)
    {
        LastExportErrorCode = code;
        Notice = ReplayExportFailure.Record(code, ExportSupportId, detail);
    }

    /// <summary>
    /// Uses the system Videos folder, or falls back under the user profile to Movies on macOS and
    /// Videos elsewhere, then appends Games and the game's display name.
    /// </summary>
    public static string DefaultVideoExportFolder
    {
        get
        {
            var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // An empty Videos path triggers the fallback.
            if (string.IsNullOrWhiteSpace(videos))
                videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? "Movies" : "Videos");
            return Path.Combine(videos, "Games", Courtyard.DisplayName);
        }
    }

    /// <summary>Noninteractive exports and user settings agree on one default; the folder button reveals the exact directory those renders used.</summary>
    string VideoExportFolder => ExportDirectory ?? DefaultVideoExportFolder;

    /// <summary>
    /// Creates the folder if needed so the shell has something to open.
    /// </summary>
    public void OpenExportsFolder()
    {
        try
        {
            var folder = Path.GetFullPath(VideoExportFolder);
            Directory.CreateDirectory(folder);
            // The trailing separator makes the Uri a directory, and AbsoluteUri turns the path
            // into a file URL for OpenURL.
            Application.OpenURL(new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri);
        }
        catch (Exception ex) { Notice = "The Exports folder is unavailable: " + ex.Message; }
    }

    /// <summary>Exports the current camera over a match interval.</summary>
    public void ExportVideo(float from, float to, int height = 1080, int fps = 60, bool mov = false)
    {
        // Only four standard heights are accepted, each rendered at 16:9: 2160 becomes 3840×2160
        // and 720 becomes 1280×720.
        if (height is 720 or 1080 or 1440 or 2160)
        {
            BeginExport(from, to, height * 16 / 9, height, fps,
                mov ? ReplayVideoEncoder.VideoFormat.Mov : ReplayVideoEncoder.VideoFormat.Mp4);
            return;
        }
        Notice = "Export is available at 720p, 1080p, 1440p, or 2160p";
    }

    public void ExportGif(float from, float to)
    {
        // Ranges longer than 15.01 s are refused; accepted GIFs render at 960×540 and 30 fps.
        if (to - from > 15.01f) { Notice = "The animated preview is capped at ten seconds"; return; }
        BeginExport(from, to, 960, 540, 30, ReplayVideoEncoder.VideoFormat.Gif);
    }

    /// <summary>
    /// Shared entry point for every export; the checks run in order and the first failure ends the
    /// request with a notice.
    /// </summary>
    void BeginExport(float from, float to, int width, int height, int fps, ReplayVideoEncoder.VideoFormat format,
        ReplayCinematic cinematic = null, string supportId = null)
    {
        // Only one export runs per viewer; a request made while one is running is dropped
        // silently.
        if (Exporting) return;
        ExportSupportId = supportId ?? Guid.NewGuid().ToString("N");
        LastExportErrorCode = null;
        LastExportPath = null;
        // A failed look blocks capture for good, while looks still downloading only delay it.
        if (LookPreparationFailed) { FailExport(ReplayRenderJobFault.PreparationFailed, "Refresh the replay and let its live-wearable downloads settle before capturing."); return; }
        if (PreparingLooks) { Notice = "Wizard looks are still being prepared— capture is one moment away"; return; }
        // Non-finite times or any frame rate other than 30 or 60 are rejected.
        if (!float.IsFinite(from) || !float.IsFinite(to) || fps is not (30 or 60)) { Notice = "This video request is invalid"; return; }
        // Plain exports clamp into the replay's duration; cinematic times are output times and are
        // left as given.
        if (cinematic == null) { from = Mathf.Clamp(from, 0, Data.Duration); to = Mathf.Clamp(to, from, Data.Duration); }
        // Anything shorter than 0.2 s after clamping is refused; e.g. 10 to 10.1 s fails.
        if (to - from < 0.2f) { Notice = "The selected range is too short"; return; }
        // The encoder is looked up before any state changes, so a missing encoder leaves the
        // viewer untouched.
        if (!ReplayVideoEncoder.TryFindEncoder(out _, out var why)) { FailExport(ReplayRenderJobFault.EncoderMissing, why); return; }

        // Background exports hand a full snapshot of camera, time of day and graphics to the job
        // system and return; Update then follows the job through polling.
        if (ReplayRenderJobs.UseBackground)
        {
            try
            {
                ExportLabel = format.ToString().ToUpperInvariant() + " " + height + "p " + fps + "fps";
                // Graphics settings are copied, so later changes to the live preferences do not
                // reach the job.
                backgroundExport = ReplayRenderJobs.Submit(Data, new ReplayRenderJob
                {
                    folder = VideoExportFolder, label = ExportLabel,
                    from = from, to = to, width = width, height = height, fps = fps, format = format,
                    camera = Mode, position = freePosition, yaw = yaw, pitch = pitch,
                    cinematic = cinematic, hasCinematic = cinematic != null,
                    timeOfDay = court?.world?.DayLook?.time ?? Courtyard.TimeOfDayInForce,
                    graphics = DisplayPreferences.Current.Copy()
                });
                // Polled at once so Exporting and the notice reflect the new job before the next
                // Update.
                PollBackgroundExport();
            }
            catch (Exception ex) { FailExport(ex is UnauthorizedAccessException ? ReplayRenderJobFault.FolderDenied : ReplayRenderJobFault.Cancelled, ex.ToString()); }
            return;
        }

        // In-process capture starts here; the playback and camera state saved below is what
        // RestoreExport puts back.
        exportCancelled = false;
        Exporting = true;
        ExportProgress = 0f; LastExportPath = null;
        // Saved before playback is paused, so the user's play state comes back after the export.
        exportResume = Playing; exportSavedPosition = Position;
        Playing = false; sound?.Silence();
        // This camera state is reapplied before every exported frame.
        exportCamera = Mode; exportFreePosition = freePosition; exportYaw = yaw; exportPitch = pitch;
        ExportLabel = format.ToString().ToUpperInvariant() + " " + (cinematic != null ? width + "×" + height : height + "p") +
            " " + fps + "fps";
        Notice = "The " + ExportLabel + " export is underway. Escape cancels.";
        StartCoroutine(WriteVideo(from, to, width, height, fps, format, cinematic));
    }

    /// <summary>
    /// A background job is cancelled through the job system; an in-process export sets a flag the
    /// coroutine checks and aborts the encoder.
    /// </summary>
    public void CancelExport()
    {
        if (BackgroundExport) { ReplayRenderJobs.Cancel(backgroundExport.id); return; }
        if (!Exporting) return;
        exportCancelled = true;
        // Aborting the encoder unblocks a run that is waiting on it.
        encoder?.Abort();
    }

    public string LastExportReadback { get; private set; }

    ReplayVideoEncoder encoder;
    RenderTexture exportTarget;
    Texture2D exportPixels;
    bool exportCancelled;
    bool exportResume;
    float exportSavedPosition;
    ReplayCameraMode exportCamera;
    Vector3 exportFreePosition;
    float exportYaw, exportPitch;
    readonly Queue<PendingFrame> exportReadbacks = new Queue<PendingFrame>();
    /// <summary>
    /// Seconds of work per Update in uncapped mode, and the longest a capped pump may run.
    /// </summary>
    const double ExportBudget = .025;
    const double ExportWait = .1;
    /// <summary>
    /// Maximum frames rendered per PumpExport call; zero or less removes the cap in favour of the
    /// time budget, and only a value of exactly 1 makes LiftFrameCap fix Time.captureDeltaTime.
    /// </summary>
    public static int FramesPerPlayerFrame = 1;

    /// <summary>
    /// Runs one export across many Updates: staging audio, setting up targets, pumping frames, then
    /// finishing the encoder; the finally block always reports the result and calls RestoreExport.
    /// </summary>
    IEnumerator WriteVideo(float from, float to, int width, int height, int fps,
        ReplayVideoEncoder.VideoFormat format, ReplayCinematic cinematic)
    {
        var folder = VideoExportFolder;
        // Every export writes a new file name made unique by a GUID, so earlier exports are never
        // overwritten.
        var path = Path.Combine(folder, "Grind-" + Guid.NewGuid().ToString("N") + "." + format.ToString().ToLowerInvariant());
        string error = null, audioFile = null, reason = ReplayRenderJobFault.EncoderFailed;
        bool exported = false;
        // Frame count is the ceiling of duration × fps, e.g. 2.5 s at 60 fps gives 150 frames;
        // async-capable GPUs start out calibrating.
        var run = new ExportRun { from = from, fps = fps, cinematic = cinematic,
            frameCount = Mathf.CeilToInt((to - from) * fps), mode = SystemInfo.supportsAsyncGPUReadback ? ReadbackMode.Calibrating : ReadbackMode.Sync };
        Task publishing = null;
        try
        {
            try
            {
                // Audio is mixed for every format except GIF, and only when court audio and
                // playback exist; a failure here drops the soundtrack but not the export.
                if (format != ReplayVideoEncoder.VideoFormat.Gif && court != null && sound != null) try
                {
                    Directory.CreateDirectory(folder);
                    // The soundtrack is staged as a raw 16-bit PCM file beside the video and
                    // deleted in finally.
                    audioFile = Path.Combine(folder, ".Grind-" + Guid.NewGuid().ToString("N") + ".s16");
                    // Plain exports mix the cues heard in the range from the current audio seat;
                    // cinematic exports rebuild the soundtrack to match the edit.
                    var samples = cinematic == null
                        ? ReplaySoundtrack.Mix(Data, sound.Cues, court, from, to, SoundFocus)
                        : ReplaySoundtrack.MixCinematic(Data, ReplaySoundtrack.Build(Data), court, cinematic, -1, true);
                    File.WriteAllBytes(audioFile, ReplaySoundtrack.Pcm16(samples));
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("Replay audio could not be staged, so the export continues silently: " + ex.Message);
                    try { if (audioFile != null) File.Delete(audioFile); } catch (Exception) { }
                    audioFile = null;
                }

                // The encoder receives RGBA32 frames and, when staged, the audio file.
                encoder = new ReplayVideoEncoder(path, width, height, fps, format, null, audioFile, ReplayVideoEncoder.PixelLayout.Rgba32);
                // Frames render with 4× MSAA into a dedicated target; the preview texture is
                // untouched.
                exportTarget = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                exportTarget.Create();
                exportPixels = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
                // Async readback needs single-sample, depth-less copies, so a ring of four resolve
                // targets is made; the synchronous path reads the target directly.
                if (run.mode != ReadbackMode.Sync)
                {
                    var ringFormat = exportTarget.descriptor;
                    ringFormat.msaaSamples = 1; ringFormat.depthBufferBits = 0;
                    exportRing = new RenderTexture[ReadbackRing];
                    for (int i = 0; i < exportRing.Length; i++)
                    {
                        exportRing[i] = new RenderTexture(ringFormat);
                        exportRing[i].Create();
                    }
                }
                // The lens renders into the export target until RestoreExport points it back at
                // the preview texture.
                lens.targetTexture = exportTarget;
                // Lifting the frame cap lets Updates, and so pumps, come as fast as possible
                // during capture.
                LiftFrameCap(fps);
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                if (ex is UnauthorizedAccessException) reason = ReplayRenderJobFault.FolderDenied;
            }

            // The loop ends once encoded plus queued frames cover the frame count, or on error or
            // cancel; while a worker is paused it only yields.
            while (error == null && !exportCancelled && encoder.FrameCount + encoder.Queued < run.frameCount)
            {
                if (ReplayRenderJobs.Worker && ReplayRenderWorker.PauseRequested) { yield return null; continue; }
                try { PumpExport(run); }
                catch (Exception ex) { reason = ReplayRenderJobFault.EncoderRejected; error = encoder.Failed && encoder.Error != null ? encoder.Error : ex.ToString(); }
                // An encoder that fails quietly between pumps is turned into an error here.
                if (error == null && !exportCancelled && encoder.Failed) { reason = ReplayRenderJobFault.EncoderRejected; error = encoder.Error ?? "The matching encoder stopped accepting pixels"; }
                // The +1 keeps progress below 1 until publishing succeeds: 150 of 150 frames shows
                // about 0.993.
                ExportProgress = encoder.FrameCount / (run.frameCount + 1f);
                yield return null;
            }
            // Records which readback path the run ended on, and for async whether rows arrived
            // top-down.
            LastExportReadback = run.mode == ReadbackMode.Async
                ? (run.topDown ? "async top-down" : "async unflipped") : run.mode.ToString().ToLowerInvariant();

            if (error == null && !exportCancelled)
            {
                reason = ReplayRenderJobFault.EncoderFailed;
                // Finishing runs as a task that is polled each Update; ObserveFault keeps a
                // failure from going unobserved.
                try { publishing = encoder.CompleteAsync(); ObserveFault(publishing); }
                catch (Exception ex) { error = ex.Message; }
                while (publishing != null && !publishing.IsCompleted && !exportCancelled)
                {
                    ExportProgress = encoder.FrameCount / (run.frameCount + 1f);
                    yield return null;
                }
                // A faulted task reports its innermost exception's message, and a cancelled one
                // counts as a cancel.
                if (publishing?.IsFaulted == true) error = publishing.Exception.GetBaseException().Message;
                if (publishing?.IsCanceled == true) exportCancelled = true;
                // Success requires the finishing task to have run to completion with no error and
                // no cancel.
                exported = error == null && !exportCancelled && publishing?.Status == TaskStatus.RanToCompletion;
                publishing = null;
            }
        }
        finally
        {
            // The path and full progress are published only on success.
            if (exported) { LastExportPath = path; ExportProgress = 1f; }
            if (audioFile != null) try { File.Delete(audioFile); } catch (Exception) { }
            if (exported) Notice = ExportLabel + " saved to " + VideoExportFolder + (audioFile == null ? " without sound." : ".");
            else if (exportCancelled) Notice = "The export was cancelled.";
            else FailExport(reason, error ?? "The export stopped without a reported error.");
            // Runs on success, failure and cancel alike.
            RestoreExport();
        }
    }

    /// <summary>
    /// Does one Update's share of export work: moves finished readbacks into the encoder in order,
    /// renders new frames, and stops at a frame cap or time budget.
    /// </summary>
    void PumpExport(ExportRun run)
    {
        double started = Time.realtimeSinceStartupAsDouble;
        int rendered = 0;
        while (!exportCancelled && !encoder.Failed)
        {
            bool progressed = false;
            // Frames are queued strictly in render order, and only while the encoder can take
            // more.
            while (exportReadbacks.Count > 0 && encoder.CanQueue)
            {
                var pending = exportReadbacks.Peek();
                // A readback whose data has not arrived yet heads the queue.
                if (pending.frame == null && pending.error == null)
                {
                    // It is waited on only when the ring is full or no frames remain to render;
                    // otherwise the loop breaks to render more while the GPU catches up.
                    if (exportReadbacks.Count < exportRing.Length && run.next < run.frameCount) break;
                    // After the wait the data is taken directly, in case the completion callback
                    // has not run yet; Take ignores a second call.
                    pending.request.WaitForCompletion();
                    if (pending.frame == null && pending.error == null) pending.Take(pending.request, encoder);
                }
                exportReadbacks.Dequeue();
                // A failed or wrong-sized readback ends the export.
                if (pending.error != null) throw new IOException(pending.error);
                encoder.QueueFrame(pending.frame, run.topDown);
                progressed = true;
            }
            // More frames are rendered only while frames remain and the per-call cap allows.
            bool more = run.next < run.frameCount && (FramesPerPlayerFrame <= 0 || rendered < FramesPerPlayerFrame);
            // Async rendering is limited by free ring slots, because each slot's texture stays in
            // use until its readback is dequeued; other modes wait for encoder room.
            if (more && (run.mode == ReadbackMode.Async ? exportReadbacks.Count < exportRing.Length : encoder.CanQueue))
            {
                double renderStarted = Time.realtimeSinceStartupAsDouble;
                RenderExportFrame(run);
                // Render cost is a running average weighting the new sample 0.2: 0.004 s followed
                // by a 0.014 s render gives 0.006 s.
                run.cost = run.cost * .8 + (Time.realtimeSinceStartupAsDouble - renderStarted) * .2;
                progressed = true;
                rendered++;
            }
            double elapsed = Time.realtimeSinceStartupAsDouble - started;
            // Done once every frame is rendered and every readback is drained.
            if (run.next >= run.frameCount && exportReadbacks.Count == 0) return;
            if (!more)
            {
                // With nothing left to render, the pump keeps draining while it makes progress,
                // and returns when it stalls.
                if (!progressed) return;
            }
            else
            {
                // Capped pumps stop after 0.1 s; uncapped pumps stop before the next render would
                // push past 0.025 s, or once 0.025 s has passed with no progress.
                if (FramesPerPlayerFrame > 0 ? elapsed > ExportWait
                    : progressed ? elapsed + run.cost > ExportBudget : elapsed > ExportBudget) return;
                // Sleeps 1 ms when it is only waiting on the GPU or encoder.
                if (!progressed) Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Renders frame run.next and sends its pixels down the current readback path.
    /// </summary>
    void RenderExportFrame(ExportRun run)
    {
        int index = run.next;
        // Reapplies the camera captured at export start before every frame.
        Mode = exportCamera; freePosition = exportFreePosition; yaw = exportYaw; pitch = exportPitch;
        if (run.cinematic == null)
        {
            // Frame time is start + index / fps, e.g. index 90 at 60 fps from 5 s is 6.5 s.
            Seek(run.from + (float)index / run.fps);
            lens.Render();
        }
        else RenderCinematicFrame(run.cinematic, (float)index / run.fps);
        run.next++;
        // The synchronous path reads pixels straight back and queues them without flipping.
        if (run.mode == ReadbackMode.Sync)
        {
            encoder.QueueFrame(ReadExportPixels(), false);
            return;
        }
        // Ring slots are reused round-robin by frame index; PumpExport keeps at most four
        // readbacks outstanding, so a slot is free again before reuse.
        var resolved = exportRing[index % exportRing.Length];
        // The MSAA target is resolved into a single-sample ring slot, which is what the readback
        // reads.
        exportTarget.ResolveAntiAliasedSurface(resolved);
        if (run.mode == ReadbackMode.Async)
        {
            var pending = new PendingFrame();
            var owner = encoder;
            // The callback captures the current encoder, so a late callback rents its buffer from
            // the encoder that issued it.
            pending.request = AsyncGPUReadback.Request(resolved, 0, TextureFormat.RGBA32, done => pending.Take(done, owner));
            exportReadbacks.Enqueue(pending);
            return;
        }
        // While calibrating, each frame is read both ways and the synchronous copy is the one
        // encoded, so calibration frames are never wrong.
        var probe = AsyncGPUReadback.Request(resolved, 0, TextureFormat.RGBA32, null);
        var reference = ReadExportPixels();
        probe.WaitForCompletion();
        Calibrate(run, probe, reference);
        encoder.QueueFrame(reference, false);
    }

    /// <summary>
    /// Copies the export target into a buffer rented from the encoder.
    /// </summary>
    byte[] ReadExportPixels()
    {
        var frame = encoder.RentFrame();
        // RenderTexture.active is set for ReadPixels and then restored, so other rendering is
        // unaffected.
        var previous = RenderTexture.active;
        try
        {
            RenderTexture.active = exportTarget;
            exportPixels.ReadPixels(new Rect(0, 0, exportTarget.width, exportTarget.height), 0, 0, false);
            exportPixels.GetRawTextureData<byte>().CopyTo(frame);
        }
        finally { RenderTexture.active = previous; }
        return frame;
    }

    /// <summary>Compares an asynchronous readback with a synchronous one to learn whether this backend delivers rows top-down.</summary>
    void Calibrate(ExportRun run, AsyncGPUReadbackRequest request, byte[] reference)
    {
        // An errored readback, or one of the wrong size, stops calibration and switches to
        // synchronous readback.
        if (request.hasError || request.layerDataSize != reference.Length)
        { FallBack(run, "the GPU readback was incomplete: " + request.layerDataSize); return; }
        ReadOnlySpan<byte> a = request.GetData<byte>(0).AsReadOnlySpan();
        ReadOnlySpan<byte> b = reference;
        int rowBytes = exportTarget.width * 4, rows = exportTarget.height;
        // same means identical row order; flipped means row y of the async data equals row
        // rows-1-y of the reference.
        bool same = a.SequenceEqual(b), flipped = true;
        for (int y = 0; y < rows && flipped; y++) flipped = a.Slice(y * rowBytes, rowBytes).SequenceEqual(b.Slice((rows - 1 - y) * rowBytes, rowBytes));
        // When both hold, the frame is vertically symmetric (for example a uniform colour) and
        // proves nothing, so the mode stays Calibrating for the next frame.
        if (same && flipped) return;
        // When neither holds, the async data matches the reference in neither row order.
        if (!same && !flipped) { FallBack(run, "the GPU readback row order could not be verified"); return; }
        // A mirrored match marks async rows as top-down and queues them with that flag; an
        // identical match needs no flip.
        run.topDown = flipped;
        run.mode = ReadbackMode.Async;
    }

    /// <summary>
    /// Logs why and switches the rest of the run to synchronous readback.
    /// </summary>
    static void FallBack(ExportRun run, string why)
    {
        UnityEngine.Debug.LogWarning("Async readback unavailable (" + why + ") — using the synchronous readback path instead.");
        run.mode = ReadbackMode.Sync;
    }

    /// <summary>
    /// Number of readbacks that may be in flight, and the size of the resolve ring.
    /// </summary>
    const int ReadbackRing = 4;

    RenderTexture[] exportRing;
    bool holdsFrameCap;
    /// <summary>
    /// Shared by all viewers: the first holder saves the global settings and the last one restores
    /// them.
    /// </summary>
    static int frameCapHolders, savedTargetFrameRate, savedVSyncCount;
    static float savedCaptureDelta, liftedCaptureDelta;

    /// <summary>
    /// Per-instance guard so repeated calls from one viewer count once.
    /// </summary>
    void LiftFrameCap(int fps)
    {
        if (holdsFrameCap) return;
        holdsFrameCap = true;
        // Only the first holder saves the previous values.
        if (frameCapHolders++ == 0)
        {
            savedTargetFrameRate = Application.targetFrameRate;
            savedVSyncCount = QualitySettings.vSyncCount;
            savedCaptureDelta = Time.captureDeltaTime;
            // With one frame per Update, the game clock advances exactly one output frame each
            // Update, e.g. 1/60 s at 60 fps.
            if (FramesPerPlayerFrame == 1) Time.captureDeltaTime = liftedCaptureDelta = 1f / fps;
        }
        // VSync is turned off and the frame-rate target removed on every call.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
    }

    /// <summary>
    /// Releases this viewer's hold; the final holder restores the saved settings.
    /// </summary>
    void RestoreFrameCap()
    {
        if (!holdsFrameCap) return;
        holdsFrameCap = false;
        // Other viewers still exporting keep the settings lifted.
        if (--frameCapHolders > 0) return;
        // Each setting is restored only if it still holds the value set here, so a change made
        // elsewhere during the export is kept.
        if (Application.targetFrameRate == -1) Application.targetFrameRate = savedTargetFrameRate;
        if (QualitySettings.vSyncCount == 0) QualitySettings.vSyncCount = savedVSyncCount;
        // The capture delta is put back only if it is still the value this code set.
        if (liftedCaptureDelta != 0f && Time.captureDeltaTime == liftedCaptureDelta) Time.captureDeltaTime = savedCaptureDelta;
        liftedCaptureDelta = 0f;
    }

    /// <summary>
    /// Reading Exception on a faulted task marks it observed, so the fault is not reported as
    /// unobserved.
    /// </summary>
    static void ObserveFault(Task task) => task.ContinueWith(failed => { _ = failed.Exception; },
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    /// <summary>
    /// Tears down capture resources; it may run more than once and after a partial setup, because
    /// every step checks for null or empty state.
    /// </summary>
    void RestoreExport()
    {
        encoder?.Dispose();
        encoder = null;
        RestoreFrameCap();
        // Queued readbacks are dropped unencoded when an export stops early.
        if (exportReadbacks.Count > 0)
        {
            AsyncGPUReadback.WaitAllRequests();    // Let outstanding readbacks finish before the textures they read are released.
            exportReadbacks.Clear();
        }
        // Ring textures are released and destroyed only after their readbacks have completed.
        if (exportRing != null)
        {
            foreach (var ring in exportRing) if (ring != null) { ring.Release(); Destroy(ring); }
            exportRing = null;
        }
        // The lens returns to the preview texture before the export target is freed.
        if (lens != null) lens.targetTexture = Texture;
        if (exportTarget != null) { exportTarget.Release(); Destroy(exportTarget); exportTarget = null; }
        if (exportPixels != null) { Destroy(exportPixels); exportPixels = null; }
        // Playback and camera state are restored only if an in-process export was running.
        if (!Exporting) return;
        Mode = exportCamera; freePosition = exportFreePosition; yaw = exportYaw; pitch = exportPitch;
        Exporting = false;
        Playing = exportResume;
        // Re-seeking the saved position re-poses the preview where it was before export; it is
        // skipped if the scene is already gone.
        if (Data != null && lens != null && stage != null) Seek(exportSavedPosition);
    }

    /// <summary>
    /// Re-registers the viewer and shows its stage again; the lens stays off while Directed.
    /// </summary>
    void OnEnable()
    {
        open.Add(this);
        // The stage is hidden by DismissSoundtrack on disable, so it is reactivated here.
        if (stage != null) stage.SetActive(true);
        if (lens != null) lens.enabled = !directed;
    }

    /// <summary>
    /// Disabling the component dismisses the replay's sound and any in-process capture.
    /// </summary>
    void OnDisable() => DismissSoundtrack();

    /// <summary>
    /// Removes the viewer from the registry and silences audio before hiding the stage.
    /// </summary>
    void DismissSoundtrack()
    {
        open.Remove(this);
        sound?.Silence();
        // A background render job keeps running; an in-process capture is cancelled and the preview framing restored.
        if (!BackgroundExport)
        {
            CancelExport();
            StopAllCoroutines();
            RestoreExport();
        }
        // Hiding the stage stops the replay objects from showing or rendering until the viewer is
        // enabled again.
        if (stage != null) stage.SetActive(false);
    }

    /// <summary>
    /// Destroys everything Build created; the stage hierarchy goes with its root.
    /// </summary>
    void OnDestroy()
    {
        visualPlayback?.Dispose();
        if (replayMagic != null) Destroy(replayMagic);
        // Each ring's sharedMaterial here is the per-ring copy made through renderer.material in
        // Build.
        foreach (var ring in controlRings ?? Array.Empty<Transform>())
            if (ring != null) Destroy(ring.GetComponent<Renderer>().sharedMaterial);
        if (stage != null) Destroy(stage);
        if (Texture != null) { Texture.Release(); Destroy(Texture); }
    }

    /// <summary>
    /// Per-export state: the next frame to render, the readback mode learned by calibration, and
    /// the running render-cost estimate.
    /// </summary>
    sealed class ExportRun
    {
        public float from;
        public int fps;
        public int frameCount;
        public int next;
        public ReplayCinematic cinematic;
        public ReadbackMode mode;
        public bool topDown;
        /// <summary>
        /// Starting guess of 4 ms per render, refined by PumpExport's running average.
        /// </summary>
        public double cost = .004;
    }

    /// <summary>
    /// One frame's async readback; the bytes or an error are filled in by the callback or by an
    /// explicit Take.
    /// </summary>
    sealed class PendingFrame
    {
        public AsyncGPUReadbackRequest request;
        public byte[] frame;
        public string error;

        /// <summary>
        /// Copies a finished readback into a buffer rented from the encoder, checking that the size
        /// matches one encoder frame.
        /// </summary>
        public void Take(AsyncGPUReadbackRequest done, ReplayVideoEncoder owner)
        {
            // Only the first call has any effect, so the callback and a forced Take after
            // WaitForCompletion never copy twice.
            if (frame != null || error != null) return;
            if (done.hasError) { error = "The GPU readback failed."; return; }
            var data = done.GetData<byte>(0);
            // A size mismatch becomes an error that PumpExport raises when the frame is dequeued.
            if (data.Length != owner.FrameBytes)
            {
                error = "The GPU readback returned " + data.Length + " bytes instead of " + owner.FrameBytes + ".";
                return;
            }
            // The bytes are copied out because a readback's data is valid only during the callback
            // or while the request object lives.
            var bytes = owner.RentFrame();
            data.CopyTo(bytes);
            frame = bytes;
        }
    }

    /// <summary>
    /// Calibrating checks each frame with both readbacks until the row order is known, then moves
    /// to Async; Sync is used when async readback is unsupported or calibration fails.
    /// </summary>
    enum ReadbackMode
    {
        Calibrating,
        Async,
        Sync
    }
}
}
