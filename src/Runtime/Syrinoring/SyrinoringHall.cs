/*
 * Runs a small walkable hall that its own camera renders into a texture, shown on a RawImage laid
 * behind the menu surface, and moves the wizard through the phases Empty, Approach, AtCauldron,
 * Offering, Casting, Reveal and Done. Callers attach it with Attach, make the surface with Show,
 * arm a visit with Enter and hand over a portrait's rig with Stand; the hall is built on first
 * need. Each LateUpdate sizes the render target, poses the wizard and ember for the current phase,
 * eases the camera toward the shot the Frame methods last chose, and sets the rig on the floor.
 * Walking is limited by static floor rectangles and obstacles, so it can run without rendering.
 * Offering and Reveal are timed from the phase's start and end by moving to Casting or Done; Done
 * fires the caller's callback once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>
    /// The hall the visitor walks in from the menu: a rendered view laid on the menu's surface,
    /// where the wizard reads the book, offers the ember to the cauldron and receives his
    /// newly made hat on the dais.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class SyrinoringHall : MonoBehaviour
    {
        // The reveal's timeline, in seconds from its start.
        public const float RevealSeconds = 15f;
        /// <summary>
        /// Seconds into the reveal at which the establishing shot cuts to the close FrameReveal
        /// shot.
        /// </summary>
        private const float RevealCutAt = 3.2f;
        /// <summary>
        /// From here the ember is hidden and the hat is shown and starts coming down.
        /// </summary>
        private const float RevealDescentAt = 3.7f;
        /// <summary>
        /// Used both as a time (the descent ends and the spin begins) and as a height above the
        /// dais for where the hat and ember arrive.
        /// </summary>
        private const float RevealDisplayAt = 6.5f;
        /// <summary>
        /// The spin ends and the landing on the head begins; Build also reuses this value as the
        /// dust warm-up length.
        /// </summary>
        private const float RevealTurnEndAt = 12f;
        /// <summary>
        /// The hat reaches the head; the reveal then holds until RevealSeconds.
        /// </summary>
        private const float RevealLandAt = 14.3f;
        /// <summary>
        /// Offer calls FinishOffering once this many seconds have passed since the offering began.
        /// </summary>
        public const float OfferingSeconds = 5.3f;

        /// <summary>
        /// Begin sets every change except the reset to Empty in Enter and in LateUpdate when the
        /// portrait is gone.
        /// </summary>
        public enum Phase { Empty, Approach, AtCauldron, Offering, Casting, Reveal, Done }

        /// <summary>
        /// Set by Attach; Build, Stand and LateUpdate all need world.Craft.
        /// </summary>
        private Courtyard world;
        private RawImage view;
        /// <summary>
        /// hall is the root from Build, and null means nothing is built yet; ring, shards and chip
        /// are children of ember and move with it.
        /// </summary>
        private Transform hall, standing, ember, ring, shards, chip;
        /// <summary>
        /// The portrait the rig was taken from; once it is destroyed, LateUpdate destroys the rig
        /// and falls back to Empty.
        /// </summary>
        private OddmentPreview owner;
        private WizardAppearance wizard;
        private HearthPresentation hearth;
        /// <summary>
        /// Meshes under a "Foot" transform, with vertices read once in Stand; outside Approach,
        /// Ground lowers the rig so their lowest vertex meets the floor.
        /// </summary>
        private readonly List<(Transform transform, Vector3[] vertices, Renderer renderer)> soles = new();
        private Camera lens;
        /// <summary>
        /// Created and replaced by ResizeTarget whenever the wanted size changes.
        /// </summary>
        private RenderTexture target;
        private Light emberLight, heatLight, rayLight;
        private ParticleSystem dust, sparks;
        private VolumeProfile hallGrade;
        /// <summary>
        /// Current camera position and look point in hall space; LateUpdate eases them toward
        /// camWantFrom and camWantAt, and CutToFrame copies them across at once.
        /// </summary>
        private Vector3 camFrom, camAt;
        private Vector3 camWantFrom, camWantAt;
        /// <summary>
        /// castCenter is the measured hat centre in mount space at hall scale; castArrival is where
        /// the hat appears above the dais when the descent begins.
        /// </summary>
        private Vector3 castCenter, castArrival;
        private Transform realHat, contact;
        private Material contactMaterial, ringMaterial;
        /// <summary>
        /// phaseAt is the unscaled time of the last Begin, and the phase timelines run from it;
        /// writing holds the page fill from SetWriting.
        /// </summary>
        private float phaseAt, writing, framingFov = 38, fovWant = 38;
        /// <summary>
        /// approachPending is set by Enter and used up by the next Stand; revealDone latches in
        /// FinishReveal; receivingClose records that the reveal's close shot has been cut to.
        /// </summary>
        private bool approachPending, revealDone, receivingClose, carryingEmber = true;
        private Action revealFinished;
        /// <summary>
        /// Look angles in degrees, used by FrameWide; positive pitch raises the look and lowers the
        /// camera.
        /// </summary>
        private float lookYaw, lookPitch = 10;
        /// <summary>
        /// World-space walking velocity of the last MoveVisitor call; the Approach pose reads it
        /// once and LateUpdate then zeroes it.
        /// </summary>
        private Vector3 visitVelocity;
        private VisitHop visitHop;
        /// <summary>
        /// hearthOccupied means the ember rests in the cauldron and keeps a low heat;
        /// offeringSparked lets the offering's spark burst fire only once.
        /// </summary>
        private bool hearthOccupied, offeringSparked;
        /// <summary>
        /// Where the ember left the hand; Vector3.zero means it has not been captured yet.
        /// </summary>
        private Vector3 offeringRelease;
        /// <summary>
        /// Id for the current visit, made when the approach starts; while it is null TrackVisit
        /// sends nothing.
        /// </summary>
        private string analyticsVisit;
        private bool analyticsBookOpened;
        public bool CarryingEmber => carryingEmber;
        /// <summary>
        /// Height of the top edge of the reveal's close shot; it starts at 4.9 and is raised in
        /// BeginReveal when the hat measures taller.
        /// </summary>
        private float revealFrameTop = 4.9f;
        /// <summary>
        /// Ignored during Offering, because Offer's own timeline sets these flags as the ember
        /// travels.
        /// </summary>
        public void SetOfferingState(bool carrying, bool occupied)
        {
            if (Current == Phase.Offering) return;
            carryingEmber = carrying;
            hearthOccupied = occupied;
        }
        /// <summary>
        /// World position the hall is built at; it is also given to the ring material as its
        /// receiver origin.
        /// </summary>
        private static readonly Vector3 Origin = new(6000, 400, -6000);
        /// <summary>
        /// A one-axis jump: Press gives an upward speed of 5 and Step applies a gravity of 20, so a
        /// hop peaks at 5²/(2·20) = 0.625 after 0.25 s.
        /// </summary>
        public struct VisitHop
        {
            public float Height { readonly get; private set; }
            public float Velocity { readonly get; private set; }
            public bool Grounded => Height <= 0f && Velocity <= 0f;
            /// <summary>
            /// Only a grounded walker can start a hop, so a press in the air does nothing.
            /// </summary>
            public void Press() { if (Grounded) Velocity = 5f; }
            public void Step(float dt)
            {
                if (Grounded) return;
                // A long frame adds at most 0.05 s, so a hitch cannot throw the hop far off its
                // arc.
                dt = Mathf.Clamp(dt, 0f, 0.05f);
                // This is the exact step under constant gravity: from a press with dt 0.05, Height
                // becomes 5·0.05 − 10·0.0025 = 0.225 and Velocity becomes 4.
                Height += Velocity * dt - 10f * dt * dt;
                Velocity -= 20f * dt;
                // Landing clamps both values to zero, which puts Grounded back to true.
                if (Height <= 0f && Velocity < 0f) { Height = 0f; Velocity = 0f; }
            }
        }

        public bool Visiting => view != null && view.gameObject.activeInHierarchy;
        /// <summary>
        /// True only while walking, in the far corner of the deep room's floor rectangle.
        /// </summary>
        public bool AtExit => Current == Phase.Approach && standing != null && standing.localPosition.x < -18.5f && standing.localPosition.z < -29.5f;
        /// <summary>
        /// Horizontal distance from the rig to the reading spot, ignoring height.
        /// </summary>
        public bool NearBook => standing != null && Vector2.Distance(new Vector2(standing.localPosition.x, standing.localPosition.z),
            new Vector2(CourtCraft.HallReader.x, CourtCraft.HallReader.z)) < 2.3f;
        public bool VisitGrounded => visitHop.Grounded;
        public bool CanReadBook => Current == Phase.Approach && NearBook && VisitGrounded;
        /// <summary>
        /// -1 when no painting is near, or when the visitor is not walking or is in the air.
        /// </summary>
        public int NearbyPainting => Current == Phase.Approach && VisitGrounded ? HallStoryArt.Nearby(StandingPoint) : -1;
        public bool CanInteract => CanReadBook || NearbyPainting >= 0;
        /// <summary>
        /// Reads the Jump binding twice, the second time with the extra flag set, and is true if
        /// either read reports a press.
        /// </summary>
        public static bool VisitJumpPressed =>
            ControlBindings.Pressed(GameAction.Jump, Keyboard.current, Mouse.current, Gamepad.current) ||
            ControlBindings.Pressed(GameAction.Jump, Keyboard.current, Mouse.current, Gamepad.current, true);
        // The book's interact button steps aside when Jump is bound to it.
        public static string BookInteractPath(bool pad) => pad
            ? ControlBindings.Path(GameAction.Jump, true) == ControlBindings.Jump
                ? ControlBindings.Jump : ControlBindings.Jump
            : ControlBindings.Path(GameAction.Jump, false) == ControlBindings.Jump
                ? ControlBindings.Jump : ControlBindings.Jump;
        // Edge-only, and never on a frame where a jump is pressed.
        public static bool BookInteractPressed =>
            !VisitJumpPressed && ((Gamepad.current?.TryGetChildControl<ButtonControl>(BookInteractPath(true))
                ?.wasPressedThisFrame ?? false)
                || (Keyboard.current?.TryGetChildControl<ButtonControl>(BookInteractPath(false))
                ?.wasPressedThisFrame ?? false));
        /// <summary>
        /// The phase that LateUpdate, the guards and the callers branch on.
        /// </summary>
        public Phase Current { get; private set; }
        public bool RevealDone => revealDone;
        /// <summary>
        /// True from Enter until the first Stand has begun the approach, and then for the whole
        /// walk.
        /// </summary>
        public bool Arriving => approachPending || Current == Phase.Approach;
        /// <summary>
        /// Reuses a component already on the menu, so calling it again only replaces the world
        /// reference.
        /// </summary>
        public static SyrinoringHall Attach(GameObject menu, Courtyard world)
        {
            var hall = menu.GetComponent<SyrinoringHall>();
            if (hall == null) hall = menu.AddComponent<SyrinoringHall>();
            hall.world = world;
            return hall;
        }

        /// <summary>
        /// The render target may not exist on the first call; LateUpdate creates it and assigns it
        /// to the view each frame.
        /// </summary>
        public RawImage Show(Transform surface)
        {
            if (hall == null) Build();
            var surfaceGO = new GameObject("Syrinoring Hall", typeof(RectTransform), typeof(RawImage), typeof(MenuArtCover));
            var rect = (RectTransform)surfaceGO.transform;
            rect.SetParent(surface, false);
            // UI draws children in sibling order, so placing the view first puts the hall behind
            // the menu's other children.
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Zero offsets on full anchors stretch the view over the whole surface.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            view = surfaceGO.GetComponent<RawImage>();
            // The image does not take pointer hits, so clicks reach the menu controls on top of
            // it.
            view.raycastTarget = false;
            view.texture = target;
            view.color = Color.white;
            return view;
        }

        /// <summary>
        /// Resets the per-visit state; because approachPending is set, the next Stand places the
        /// rig at the entry and starts Approach.
        /// </summary>
        public void Enter()
        {
            analyticsVisit = null;
            analyticsBookOpened = false;
            approachPending = true;
            visitHop = default;
            visitVelocity = Vector3.zero;
            revealFinished = null;
            Current = Phase.Empty;
            // A zero scale makes EmberAt deactivate the ember.
            EmberAt(Vector3.zero, 0f, 0f);
            // Puts the ring back on the ember at unit scale, undoing the 0.7 shrink from
            // BeginOffering.
            if (ring != null && ember != null)
            {
                ring.SetParent(ember, false);
                ring.localPosition = Vector3.zero;
                ring.localScale = Vector3.one;
            }
            // Removes any reveal hat left from an earlier visit.
            if (realHat != null) Destroy(realHat.gameObject);
        }

        /// <summary>
        /// Only during Reveal; this ends it at once, which moves to Done and fires the reveal
        /// callback.
        /// </summary>
        public void Skip()
        {
            if (Current == Phase.Reveal) FinishReveal();
        }

        // The book opens only when the visitor stands at it.
        public void VisitBook()
        {
            if (CanReadBook) Arrive();
        }

        /// <summary>
        /// Returns from the book to walking, but only from AtCauldron or Casting; the look resets
        /// to yaw 0 and pitch 10 before the wide shot is framed.
        /// </summary>
        public void CloseBook()
        {
            if (Current != Phase.AtCauldron && Current != Phase.Casting) return;
            Begin(Phase.Approach);
            lookYaw = 0f; lookPitch = 10f;
            visitHop = default;
            FrameWide();
        }

        public bool Standing => standing != null;
        /// <summary>
        /// With no rig the x is NaN, so every distance comparison made against this point is false.
        /// </summary>
        public Vector3 StandingPoint => standing != null ? standing.localPosition : new Vector3(float.NaN, 0f, 0f);

        /// <summary>
        /// Takes the portrait's rig into the hall and places it by phase; returns false if the
        /// world, its craft, the portrait or its rig is missing.
        /// </summary>
        public bool Stand(OddmentPreview portrait, bool atDais = false)
        {
            if (world == null || world.Craft == null || portrait == null || portrait.Rig == null) return false;
            if (hall == null) Build();
            // Pose captured before the old rig is destroyed, so a walk in progress can resume
            // where it stood.
            var persisted = standing != null ? standing.localPosition : CourtCraft.HallEntry;
            visitHop = default;
            var persistedRotation = standing != null
                ? standing.localRotation : Quaternion.identity;
            if (standing != null) Destroy(standing.gameObject);
            // ReleaseRig hands the rig over; owner then tracks the portrait so LateUpdate can drop
            // the rig when the portrait goes.
            standing = portrait.ReleaseRig();
            owner = portrait;
            standing.SetParent(hall, false);
            // Strips the portrait's idle, turntable, word and flight preview behaviours, since the
            // hall poses the wizard itself each LateUpdate.
            foreach (var behaviour in standing.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is WizardPreviewIdle || behaviour is PreviewTurntablePivot
                    || behaviour.GetType().Name == "WizardWordPreview" || behaviour is WizardFlightPreview)
                    Destroy(behaviour);
            }
            soles.Clear();
            // Only readable meshes under a Foot transform become soles, because their vertices
            // must be copied out.
            foreach (var filter in standing.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable || !UnderFootwear(filter.transform)) continue;
                soles.Add((filter.transform, filter.sharedMesh.vertices, filter.GetComponent<Renderer>()));
            }
            wizard = standing.GetComponent<WizardAppearance>();
            wizard?.Wardrobe?.SetPresentationKey(
                hall.Find(CourtCraft.FireBoardGlow)?.GetComponent<Light>());
            // The branches are checked in order: a fresh arrival, a walk in progress, a reveal or
            // offering, casting away from the dais, the dais, and otherwise the book. atDais
            // therefore has no effect in Approach, Reveal or Offering.
            if (approachPending)
            {
                approachPending = false;
                standing.localPosition = CourtCraft.HallEntry;
                standing.localRotation = Quaternion.identity;
                lookYaw = 0f; lookPitch = 10;
                Begin(Phase.Approach);
                FrameWide();
                CutToFrame();
                // Every fresh arrival gets a new visit id, and later TrackVisit calls carry it.
                analyticsVisit = Guid.NewGuid().ToString();
                TrackVisit("hall_visited");
            }
            else if (Current == Phase.Approach)
            {
                // The hall persists while the menu closes and reopens, so a walk in
                // progress keeps the walker where he stood.
                standing.localPosition = persisted;
                standing.localRotation = persistedRotation;
                FrameWide();
            }
            else if (Current == Phase.Reveal || Current == Phase.Offering)
            {
                // Mid-reveal or mid-offering the pose is restored as it was.
                standing.localPosition = persisted;
                standing.localRotation = persistedRotation;
            }
            else if (Current == Phase.Casting && !atDais)
            { standing.localPosition = CourtCraft.HallReader; standing.localRotation = Quaternion.identity; FrameMedium(); }
            else if (atDais)
            { standing.localPosition = CourtCraft.HallDais + Vector3.up * 0.66f; standing.localRotation = Quaternion.Euler(0f, 180f, 0f); Begin(Phase.Done); FrameDais(); }
            else
            { Arrive(); camFrom = camWantFrom; camAt = camWantAt; }
            return true;
        }

        // How much of the page has been written (0..1).
        public void SetWriting(float fill) { writing = Mathf.Clamp01(fill); }

        /// <summary>
        /// Moves the visitor from the book into Casting; it does nothing while arriving, already
        /// casting, revealing or offering, or without a rig.
        /// </summary>
        public void BeginCasting()
        {
            // Only from the book: never while arriving, offering or revealing.
            if (Arriving || Current == Phase.Casting || Current == Phase.Reveal || Current == Phase.Offering) return;
            // Casting needs a rig to place.
            if (standing == null) return;
            carryingEmber = false;
            standing.localPosition = CourtCraft.HallReader; standing.localRotation = Quaternion.identity;
            Begin(Phase.Casting); FrameMedium();
        }
        /// <summary>
        /// Starts the ember offering with no phase guard; the release capture and the spark latch
        /// are reset so Offer's timeline starts fresh.
        /// </summary>
        public void BeginOffering()
        {
            if (standing == null) return;
            offeringRelease = Vector3.zero;
            offeringSparked = false;
            if (ring != null) ring.localScale = Vector3.one * 0.7f;
            standing.localPosition = CourtCraft.HallStand;
            standing.localRotation = CourtCraft.HallOfferingFacing;
            carryingEmber = true;
            hearthOccupied = false;
            visitHop = default;
            Begin(Phase.Offering); FrameCasting(); CutToFrame();
        }
        /// <summary>
        /// Reached from Offer once OfferingSeconds have passed; the ember is now in the cauldron,
        /// so the hearth counts as occupied.
        /// </summary>
        public void FinishOffering()
        {
            if (Current != Phase.Offering) return;
            carryingEmber = false;
            hearthOccupied = true;
            EmberAt(Vector3.zero, 0f, 0f);
            standing.localPosition = CourtCraft.HallReader;
            standing.localRotation = Quaternion.identity;
            Begin(Phase.Casting); FrameMedium(); CutToFrame();
        }

        // Back at the book while the next finished cast is received: the hearth stays lit and the visitor
        // reads at the cauldron. The visit's analytics note why.
        public void BeginTending(string reason)
        {
            // Unlike BeginCasting, this builds the hall if needed and ignores the current phase;
            // it still needs a rig.
            if (hall == null) Build();
            if (standing == null) return;
            // Drops any pending reveal callback so it is not invoked later.
            revealFinished = null;
            carryingEmber = false;
            hearthOccupied = true;
            EmberAt(Vector3.zero, 0f, 0f);
            standing.localPosition = CourtCraft.HallReader;
            standing.localRotation = Quaternion.identity;
            Begin(Phase.Casting); FrameMedium(); CutToFrame();
            // Logs only when a visit id exists, that is after an approach has begun since the last
            // Enter.
            TrackVisit(reason);
        }

        // The naming choreography: the ember leaves the cauldron for the dais, and the new hat
        // comes down, turns and lands on the wizard's head. revealDone latches once it has played.
        public void BeginReveal(Oddment item, Action finished)
        {
            // Starts the reveal timeline; the wizard is placed on the dais and the hat is measured
            // so the shot and its arrival height fit it.
            if (hall == null) Build();
            // Clears the latch and the close-shot flag so FinishReveal and the cut can each happen
            // once more.
            revealFinished = finished; revealDone = false; receivingClose = false;
            Begin(Phase.Reveal); FrameRevealEstablish();
            // 0.66 is the dais top used by Ground.
            standing.localPosition = CourtCraft.HallDais + Vector3.up * 0.66f;
            standing.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // The arrival effect is hidden for the reveal.
            wizard?.Wardrobe?.Presentation.Find("Arrival")?.gameObject.SetActive(false);
            CutToFrame();
            if (realHat != null) Destroy(realHat.gameObject);
            // A fresh mount for the hat, parented to the hall at the seed point; an earlier hat is
            // destroyed first.
            var mount = ShapeKit.Socket("Reveal Hat", hall, CourtCraft.HallSeed);
            realHat = mount;
            var headMount = wizard?.Wardrobe?.HeadMount();
            // The mount takes the head mount's world scale relative to the hall, so the built hat
            // matches the size it will wear; for example a head scale of 0.5 in a hall of scale 1
            // gives 0.5.
            if (headMount != null)
                realHat.localScale = new Vector3(
                    headMount.lossyScale.x / hall.lossyScale.x,
                    headMount.lossyScale.y / hall.lossyScale.y,
                    headMount.lossyScale.z / hall.lossyScale.z);
            // Defaults used if measuring fails below: centre at the mount origin, arrival
            // RevealDisplayAt above the dais.
            castCenter = Vector3.zero; castArrival = CourtCraft.HallDais + Vector3.up * RevealDisplayAt;
            revealFrameTop = 4.9f;
            try
            {
                // Each mesh's local bounds corners are mapped into mount space and scaled by the
                // mount scale, so the box is in hall units.
                var built = SyrinorAsset.Build(item, mount);
                foreach (var r in built.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
                var measured = false;
                var box = default(Bounds);
                foreach (var filter in built.GetComponentsInChildren<MeshFilter>())
                {
                    var local = filter.sharedMesh.bounds;
                    var path = mount.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    // Bits 0, 1 and 2 of corner pick the sign on x, y and z; corner 5 (binary 101)
                    // is (+x, −y, +z).
                    for (var corner = 0; corner < 8; corner++)
                    {
                        var point = Vector3.Scale(realHat.localScale, path.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                        if (!measured) { box = new Bounds(point, Vector3.zero); measured = true; }
                        else box.Encapsulate(point);
                    }
                }
                castCenter = box.center;
                // Raises the top of the frame to fit the hat above the dais with margin; a box top
                // of 3 gives 0.66 + 3 + 1.65 = 5.31.
                revealFrameTop = Mathf.Max(4.9f, 0.66f + box.max.y + 1.65f);
                // The arrival point is lifted so the hat starts above the close shot's top edge.
                castArrival.y = Mathf.Max(castArrival.y, revealFrameTop + box.extents.y + 0.65f);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Hall] Reveal hat bounds unreadable: " + exception.Message);
            }
            // The hat stays hidden until Reveal reaches RevealDescentAt.
            mount.gameObject.SetActive(false); // shown once the descent begins
            if (ring != null && ember != null) { ring.SetParent(ember, false); ring.localPosition = Vector3.zero; ring.localScale = Vector3.one; }
        }

        /// <summary>
        /// Every phase change grounds the hop and restarts the phase clock that the timelines read.
        /// </summary>
        private void Begin(Phase p) { visitHop = default; Current = p; phaseAt = Time.unscaledTime; }

        /// <summary>
        /// Sends nothing without a visit id; the visit count is sent as 1.
        /// </summary>
        private void TrackVisit(string name)
        {
            if (analyticsVisit == null) return;
            GameAnalytics.Event(name, new Dictionary<string, object>
            {
                ["visit_id"] = analyticsVisit,
                ["hall_visit_count"] = 1,
            });
        }

        /// <summary>
        /// Places the visitor at the book; the open-book event is sent once per visit.
        /// </summary>
        private void Arrive()
        {
            if (standing == null) return;
            visitHop = default;
            standing.localPosition = CourtCraft.HallReader;
            standing.localRotation = Quaternion.identity;
            Begin(Phase.AtCauldron); FrameMedium();
            if (!analyticsBookOpened)
            {
                analyticsBookOpened = true;
                TrackVisit("hall_book_opened");
            }
        }
        /// <summary>
        /// The follow shot while walking: a look point 2.1 ahead of eye height and a camera 6.8
        /// behind. At pitch 10 the look is (0, 0.17, 0.98), so the camera sits about 1.2 above the
        /// rig; at pitch 42 it would drop below the floor, and the 0.8 floor clamp stops that.
        /// </summary>
        private void FrameWide()
        {
            if (standing == null) return;
            var look = Quaternion.Euler(-lookPitch, lookYaw, 0f) * Vector3.forward;
            camWantAt = standing.localPosition + Vector3.up * 2.4f + look * 2.1f;
            camWantFrom = standing.localPosition + Vector3.up * 2.4f - look * 6.8f;
            camWantFrom.y = Mathf.Max(0.8f, camWantFrom.y);
            fovWant = 62f;
            camWantFrom = ClearVisitCamera(camWantFrom);
        }

        /// <summary>
        /// Walks 40 even samples from the eye to the wanted position and stops at the last one the
        /// obstacles leave in place; if the first sample is blocked, the eye itself is used.
        /// </summary>
        private Vector3 ClearVisitCamera(Vector3 wanted)
        {
            var eye = standing.localPosition + Vector3.up * 2.4f;
            const int steps = 40;
            for (var step = 1; step <= steps; step++)
            {
                var sample = Vector3.Lerp(eye, wanted, step / (float)steps);
                // A sample counts as blocked when ConstrainVisit moves it more than 0.05. Its
                // camera mode uses smaller cauldron and desk sizes and skips them for samples at
                // height 2 or above.
                if ((ConstrainVisit(sample, false) - sample).sqrMagnitude > 0.0025f)
                    return Vector3.Lerp(eye, wanted, (step - 1) / (float)steps);
            }
            return wanted;
        }

        /// <summary>
        /// A fixed hall-space shot of the book area.
        /// </summary>
        private void FrameMedium()
        { fovWant = 58f; camWantFrom = new Vector3(-0.2f, 3.3f, 0.5f); camWantAt = new Vector3(-9.5f, 4.3f, 20f); }
        /// <summary>
        /// A fixed, tighter shot of the stand and cauldron during the offering.
        /// </summary>
        private void FrameCasting()
        {
            fovWant = 40f;
            camWantFrom = new Vector3(-8.8f, 3.1f, 13f);
            camWantAt = new Vector3(-4.5f, 1.55f, 16.2f);
        }
        private void FrameDais()
        { fovWant = 35f; camWantFrom = new Vector3(-2.5f, 1.7f, 14.1f); camWantAt = new Vector3(-1.8f, 2.2f, 21f); }
        /// <summary>The reveal's opening shot: the wizard on the dais, seen whole.</summary>
        private void FrameRevealEstablish()
        { fovWant = 46f; camWantFrom = new Vector3(-1.5f, 3.4f, 10f); camWantAt = new Vector3(-1.2f, 3.3f, 20f); }
        /// <summary>The closer look: level with the dais, pulled back so everything from the floor to the top of the hat fits the frame.</summary>
        private void FrameReveal()
        {
            // Centres the shot between the floor line and revealFrameTop and backs off until that
            // span fills the vertical view. For a top of 4.9 the centre is 2.625 and the distance
            // is 2.275 / tan 21° ≈ 5.93, so the camera sits at z ≈ 15.07, facing the dais centre
            // at x 0, z 21.
            fovWant = 42f;
            const float fovHalf = 0.5f * 42f * Mathf.Deg2Rad;
            const float floor = 0.35f;
            var center = (floor + revealFrameTop) / 2f;
            var distance = (revealFrameTop - floor) / 2f / Mathf.Tan(fovHalf);
            camWantFrom = new Vector3(0f, center, 21f - distance);
            camWantAt = new Vector3(0f, center, 21f);
        }
        /// <summary>
        /// Jumps straight to the wanted shot, skipping the easing in LateUpdate.
        /// </summary>
        private void CutToFrame()
        { camFrom = camWantFrom; camAt = camWantAt; framingFov = fovWant; ApplyFrameAspect(); }

        // The reveal is framed for 16:9; a wider surface opens the lens by the same ratio.
        private void ApplyFrameAspect()
        {
            // Outside Reveal the factor stays 1 and the vertical FOV equals framingFov. For a 21:9
            // surface the factor is 2.333 / 1.778 ≈ 1.31, which widens 42° to about 53.5°.
            var aspect = 1f;
            if (Current == Phase.Reveal && view != null)
            {
                var r = view.rectTransform.rect;
                if (r.height > 0f) aspect = Mathf.Max(1f, r.width / r.height / (16f / 9f));
            }
            lens.fieldOfView = 2f * Mathf.Atan(Mathf.Tan(framingFov * Mathf.Deg2Rad / 2f) * aspect) * Mathf.Rad2Deg;
        }

        /// <summary>A close framing on the standing wizard.</summary>
        public void FrameFit()
        {
            // Sets only the wanted shot; LateUpdate eases toward it.
            if (standing == null) return;
            fovWant = 34f;
            var at = standing.localPosition;
            camWantFrom = at + new Vector3(-2.6f, 2.1f, -3.1f);
            camWantAt = at + new Vector3(-0.45f, 1.7f, 0.35f);
        }

        /// <summary>
        /// Reframes only at the book.
        /// </summary>
        public void FrameStand() { if (Current == Phase.AtCauldron) FrameMedium(); }
        /// <summary>
        /// Turns the rig in place at up to 90° per second, with a dead zone of 0.15; Q and E add −1
        /// and +1, so pressing both cancels.
        /// </summary>
        public void Steer()
        {
            if (standing == null) return;
            // Right stick and Q/E only: A, B, X and Y are book actions now.
            var pad = Gamepad.current;
            var key = Keyboard.current;
            float input = pad != null ? pad.rightStick.ReadValue().x : 0f;
            if (key != null && key.qKey.isPressed) input -= 1f;
            if (key != null && key.eKey.isPressed) input += 1f;
            if (Mathf.Abs(input) > 0.15f) standing.Rotate(0f, -input * 90f * Time.unscaledDeltaTime, 0f, Space.Self);
        }

        /// <summary>
        /// Stick and keys are summed, so using both can go past 1; MoveVisitor clamps the result.
        /// The right stick turns at 75° per second, and mouse movement counts at 0.13° per unit
        /// only while the right button is held.
        /// </summary>
        public void ReadVisitInput()
        {
            var pad = Gamepad.current;
            var key = Keyboard.current;
            var move = pad?.leftStick.ReadValue() ?? Vector2.zero;
            var look = (pad?.rightStick.ReadValue() ?? Vector2.zero) * 75f * Time.unscaledDeltaTime;
            if (key != null)
            {
                move += new Vector2((key.dKey.isPressed || key.rightArrowKey.isPressed ? 1f : 0f)
                    - (key.aKey.isPressed || key.leftArrowKey.isPressed ? 1f : 0f),
                    (key.wKey.isPressed || key.upArrowKey.isPressed ? 1f : 0f)
                    - (key.sKey.isPressed || key.downArrowKey.isPressed ? 1f : 0f));
            }
            if (Mouse.current?.rightButton.isPressed == true)
                look += Mouse.current.delta.ReadValue() * 0.13f;
            // Jump is withheld while something can be interacted with, leaving that button to the
            // book or the painting.
            MoveVisitor(move, look, Time.unscaledDeltaTime,
                VisitJumpPressed && !CanInteract);
        }

        // The walkable floor of the hall, as rectangles in hall space (x, z).
        private static readonly Rect[] visitFloor =
        {
            new Rect(-10.0f, -20.7f, 19.2f, 74.7f), // centre aisle
            new Rect(-3.3f, -35.1f, 6.6f, 15.4f),   // north path
            new Rect(-22.0f, -35.1f, 29.75f, 5.55f) // the deep room
        };

        /// <summary>The walking model, apart from rendering so it can be tested exactly.</summary>
        /// <param name="jump">A jump press this frame.</param>
        public void MoveVisitor(Vector2 move, Vector2 look, float dt, bool jump = false)
        {
            // Walking only happens in Approach with a rig; other phases place the rig themselves.
            if (Current != Phase.Approach || standing == null) return;
            dt = Mathf.Clamp(dt, 0f, 0.05f);
            lookYaw += look.x;
            lookPitch = Mathf.Clamp(lookPitch + look.y, -8f, 42f);
            // The press is applied before the step, so a hop leaves the ground on the frame it is
            // pressed.
            if (jump) visitHop.Press();
            visitHop.Step(dt);
            // The hall is yaw-only now: the walker's own up is always world up.
            var flat = Quaternion.Euler(0f, lookYaw, 0f) * new Vector3(move.x, 0f, move.y);
            // Turns the input by the look yaw into hall x and z, then caps its length at 1 so
            // diagonals are no faster.
            flat = Vector3.ClampMagnitude(flat, 1f);
            visitVelocity = Vector3.zero;
            // Inputs shorter than 0.2 count as standing still.
            if (flat.sqrMagnitude > 0.04f)
            {
                var speed = world.tuning.StakesMomentum ? world.tuning.stakesRunSpeed : world.tuning.moveSpeed;
                var from = standing.localPosition;
                standing.localPosition = MoveWithinHall(
                    from,
                    flat * (speed * dt));
                // The turn rate does not depend on frame rate: at dt 1/60 it closes 1 − e^−0.15 ≈
                // 14% of the remaining angle.
                standing.localRotation = Quaternion.Slerp(standing.localRotation,
                    Quaternion.LookRotation(flat), 1f - Mathf.Exp(-dt * 9f));
                // Measured in hall space, handed on in world space.
                var covered = standing.localPosition - from;
                // Height change from the hop is left out, so the pose only sees horizontal travel.
                covered.y = 0f;
                if (dt > 0f) visitVelocity = hall.TransformDirection(covered / dt);
            }
            // Reframes on every call, including when standing still, so look input alone moves the
            // camera.
            FrameWide();
        }

        /// <summary>
        /// Splits the move into horizontal steps of at most 0.12 and constrains after each one, so
        /// a fast move cannot pass through a shelf or the desk; a 0.3 move takes 3 steps of 0.1.
        /// </summary>
        public static Vector3 MoveWithinHall(Vector3 from, Vector3 displacement)
        {
            var at = ConstrainVisit(from);
            const float MaximumStep = 0.12f;
            var steps = Mathf.Max(1, Mathf.CeilToInt(new Vector2(displacement.x, displacement.z).magnitude / MaximumStep));
            var segment = displacement / steps;
            for (var step = 0; step < steps; step++)
                at = ConstrainVisit(at + segment);
            return at;
        }

        /// <summary>
        /// Moves a point onto the floor, then pushes it out of the shelves, the cauldron and the
        /// desk in that order; only x and z change. boundaries = false is the camera mode used by
        /// ClearVisitCamera.
        /// </summary>
        public static Vector3 ConstrainVisit(Vector3 at, bool boundaries = true)
        {
            // Pushes the point out to the edge of a circle; a point at the centre itself goes
            // toward −z.
            void Avoid(Vector3 centre, float radius)
            {
                var from = new Vector2(at.x - centre.x, at.z - centre.z);
                if (from.sqrMagnitude >= radius * radius) return;
                from = from.sqrMagnitude < 0.0001f ? Vector2.down : from.normalized;
                at.x = centre.x + from.x * radius; at.z = centre.z + from.y * radius;
            }
            // 0. Onto the nearest walkable floor.
            var point = new Vector2(at.x, at.z);
            var over = point;
            var distance = float.PositiveInfinity;
            // Keeps the clamp closest to the point; a point already on any rectangle has distance
            // 0 and stays where it is.
            foreach (var region in visitFloor)
            {
                var clamped = new Vector2(
                    Mathf.Clamp(point.x, region.xMin, region.xMax),
                    Mathf.Clamp(point.y, region.yMin, region.yMax));
                var separation = (clamped - point).sqrMagnitude;
                if (separation < distance) { distance = separation; over = clamped; }
            }
            at.x = over.x; at.z = over.y;
            // 1. The shelves along both walls.
            for (var o = -2; o < 7; o++)
            {
                Avoid(new Vector3(-7.2f, 0f, 3f + o * 8f), 1.95f); // left-hand shelves
                if (o < 0 || o > 1) Avoid(new Vector3(7.2f, 0f, 3f + o * 8f), 1.95f); // right-hand shelves, with a gap
            }
            // 2. The cauldron and the book desk.
            if (boundaries || at.y < 2f)
            {
                Avoid(CourtCraft.HallCauldron, boundaries ? 1.9f : 1.5f);
                var desk = CourtCraft.HallBook;
                var halfDepth = boundaries ? 1.22f : 0.87f;
                var halfWidth = boundaries ? 0.98f : 0.63f;
                var alongDepth = at.x - desk.x;
                var alongWidth = at.z - desk.z;
                // Inside the desk box the point leaves along the axis with the shallower overlap.
                // With the desk at the origin, (0.9, 0.5) overlaps 0.32 on x and 0.48 on z, so x
                // is set to 1.22.
                if (Mathf.Abs(alongDepth) < halfDepth && Mathf.Abs(alongWidth) < halfWidth)
                {
                    if (halfDepth - Mathf.Abs(alongDepth) < halfWidth - Mathf.Abs(alongWidth))
                        at.x = desk.x + (alongDepth < 0f ? -halfDepth : halfDepth);
                    else
                        at.z = desk.z + (alongWidth <= 0f ? -halfWidth : halfWidth);
                }
            }
            return at;
        }

        /// <summary>
        /// Drives the whole hall each frame after the other updates: visibility, render target,
        /// phase pose, ember effects, heat, camera and grounding, in that order.
        /// </summary>
        private void LateUpdate()
        {
            var visible = view != null && view.gameObject.activeInHierarchy && world != null && world.Craft != null;
            // A destroyed portrait compares equal to null, so its rig is removed here too.
            if (standing != null && owner == null) { Destroy(standing.gameObject); standing = null; Current = Phase.Empty; }
            // While the view is hidden or the world is unavailable, the hall and its camera are
            // turned off and nothing renders.
            if (!visible)
            {
                if (hall != null) hall.gameObject.SetActive(false);
                if (lens != null) lens.enabled = false;
                return;
            }
            if (hall == null) Build();
            hall.gameObject.SetActive(true);
            lens.enabled = true;
            // Screen height is clamped to 720–1440, and the width follows at 16:9; a 1080 screen
            // gives 1920×1080, a 2160 screen gives 2560×1440.
            var height = Mathf.Clamp(Screen.height, 720, 1440);
            var width = height * 16 / 9;
            ResizeTarget(width, height);
            view.texture = target;
            var now = Time.unscaledTime;
            var delta = Time.unscaledDeltaTime;
            var since = now - phaseAt;
            switch (Current)
            {
                case Phase.Approach:
                    if (VisitGrounded) wizard?.PoseGroundedPreview(visitVelocity, now, delta);
                    else wizard?.PoseFallingPreview(now);
                    // Zeroed after the pose reads it, so a frame with no MoveVisitor call poses as
                    // standing.
                    visitVelocity = Vector3.zero;
                    EmberAt(Vector3.zero, 0f, 0f); break;
                case Phase.AtCauldron: wizard?.PoseHallReading(now, writing > 0f); EmberAt(Vector3.zero, 0f, 0f); break;
                case Phase.Offering: Offer(since, now); break;
                case Phase.Casting: wizard?.PoseShowcase(now); EmberAt(Vector3.zero, 0f, 0f); break;
                case Phase.Reveal: Reveal(since, now); break;
                case Phase.Done: wizard?.PoseShowcase(now); EmberAt(Vector3.zero, 0f, 0f); break;
            }
            // The ring's idle wobble and spin run outside Reveal; Reveal sets its own ring
            // rotation.
            if (ring != null && Current != Phase.Reveal)
                ring.localRotation = Quaternion.Euler(40f + Mathf.Sin(now * 0.7f) * 6f, 12f, now * 24f);
            if (shards != null)
                for (var i = 0; i < shards.childCount; i++)
                {
                    var s = shards.GetChild(i);
                    // Each fragment has its own speed and phase and orbits at radius 0.42 +
                    // 0.06·i, bobbing in height.
                    var a = now * (1.1f + i * 0.17f) + i * 2.1f;
                    s.localPosition = new Vector3(Mathf.Cos(a) * (0.42f + i * 0.06f), 0.18f + Mathf.Sin(a * 1.7f) * 0.16f, Mathf.Sin(a) * (0.42f + i * 0.06f));
                    s.localRotation = Quaternion.Euler(now * 60f, now * 90f + i * 40, 0f);
                }
            if (chip != null)
                chip.localPosition = new Vector3(0.5f, 0.5f + Mathf.Sin(now * 0.9f + 1f) * 0.08f, -0.3f);
            if (dust != null) { var e = dust.emission; e.rateOverTime = Current == Phase.Reveal ? 36 : 16; }
            // An occupied hearth gives 0.12; during Offering a sine pulse over seconds 2.7 to 4.4
            // peaks at 1.4 around second 3.55.
            var heat = hearthOccupied ? 0.12f : 0f;
            if (Current == Phase.Offering)
                heat = Mathf.Max(heat, Mathf.Sin(Mathf.Clamp01((since - 2.7f) / 1.7f) * Mathf.PI) * 1.4f);
            world.Craft.SetHallHeat(heat);
            if (heatLight != null) heatLight.intensity = heat * 6f;
            if (hearth != null) hearth.Present(Current, since, hearthOccupied, emberLight, heatLight);
            // The same frame-rate-independent easing for position and FOV: at 60 fps each frame
            // closes about 3.6% of the gap.
            var tracking = 1f - Mathf.Exp(-delta * 2.2f);
            camFrom = Vector3.Lerp(camFrom, camWantFrom, tracking);
            camAt = Vector3.Lerp(camAt, camWantAt, tracking);
            // The eased camera is tested again, because an easing path between two clear points
            // can cross an obstacle.
            if (Current == Phase.Approach && standing != null) camFrom = ClearVisitCamera(camFrom);
            var sway = new Vector3(Mathf.Sin(now * 0.11f) * 0.05f, Mathf.Sin(now * 0.09f + 1f) * 0.03f, Mathf.Sin(now * 0.07f + 2f) * 0.04f);
            // A slow sway of a few centimetres is added, then the hall-space shot is turned into
            // world space for the camera.
            lens.transform.position = hall.TransformPoint(camFrom + sway);
            lens.transform.LookAt(hall.TransformPoint(camAt));
            framingFov = Mathf.Lerp(framingFov, fovWant, tracking);
            ApplyFrameAspect();
            // Grounding runs last, so it measures the soles in the pose set above.
            Ground();
        }

        /// <summary>
        /// Places, scales and lights the ember; any scale at or below 0.001 deactivates it. The
        /// steady yaw spin is replaced in Reveal before the ember descends.
        /// </summary>
        private void EmberAt(Vector3 at, float scale, float light)
        {
            if (ember == null) return;
            ember.gameObject.SetActive(scale > 0.001f);
            ember.localPosition = at; ember.localScale = Vector3.one * scale;
            ember.localRotation = Quaternion.Euler(0f, Time.unscaledTime * 55f, 0f);
            if (emberLight != null) emberLight.intensity = light;
        }

        /// <summary>
        /// Holds the ember at the wizard's offering point, or 1.6 above the rig without one, while
        /// carryingEmber; appearance fades both scale and light.
        /// </summary>
        private void ShowCarriedEmber(float time, float appearance = 1f)
        {
            var bearer = wizard != null ? hall.InverseTransformPoint(
                wizard.HallOfferingPoint) : standing.localPosition + Vector3.up * 1.6f;
            EmberAt(bearer, carryingEmber ? 0.65f * appearance : 0f,
                carryingEmber ? (2.3f + Mathf.Sin(time * 1.9f) * 0.3f) * appearance : 0f);
        }

        /// <summary>
        /// The offering timeline in seconds since it began: fist 0.65–1.9, release 2.2–3.85, cast
        /// 2.75–4.05, then finish at OfferingSeconds.
        /// </summary>
        private void Offer(float since, float time)
        {
            // The release: rise from his hand, arc across to the cauldron, then drop into its mouth.
            var fist = Mathf.Clamp01((since - 0.65f) / 1.25f);
            var release = Mathf.Clamp01((since - 2.2f) / 1.65f);
            var cast = Mathf.Clamp01((since - 2.75f) / 1.3f);
            wizard?.PoseHallOffering(time, fist, cast);
            // Until release begins, the ember sits in the hand and fades in over seconds 0.2–0.8;
            // its position is recorded so the arc starts from where it was drawn.
            if (release == 0f)
            {
                ShowCarriedEmber(time, Mathf.SmoothStep(0f, 1f,
                    Mathf.Clamp01((since - 0.2f) / 0.6f)));
                offeringRelease = ember.localPosition;
                return;
            }
            // Covers a frame skip straight past the release start, where no hand position was
            // recorded.
            if (offeringRelease == Vector3.zero)
                offeringRelease = hall.InverseTransformPoint(
                    wizard.HallOfferingPoint);
            var mouth = CourtCraft.HallCauldron + Vector3.up * 1.3f;
            // The arc's top sits at least 0.55 above the hand and no lower than 2.62.
            var waist = Mathf.Max(offeringRelease.y + 0.55f, 2.62f);
            var aboveHand = new Vector3(offeringRelease.x, waist, offeringRelease.z);
            var aboveMouth = new Vector3(mouth.x, waist, mouth.z);
            Vector3 arcing;
            // Three legs of the release: rise above the hand for the first 30%, cross with a 0.15
            // hump for the next 40%, then drop into the mouth for the last 30%, speeding up as
            // fall·fall.
            if (release < 0.3f)
                arcing = Vector3.Lerp(offeringRelease, aboveHand,
                    Mathf.SmoothStep(0f, 1f, release / 0.3f));
            else if (release < 0.7f)
            {
                var along = (release - 0.3f) / 0.4f;
                arcing = Vector3.Lerp(aboveHand, aboveMouth,
                    Mathf.SmoothStep(0f, 1f, along))
                    + Vector3.up * Mathf.Sin(along * Mathf.PI) * 0.15f;
            }
            else
            {
                var fall = (release - 0.7f) / 0.3f;
                arcing = Vector3.Lerp(aboveMouth, mouth, fall * fall);
            }
            // The ember shrinks away only in the last 5% of the release.
            var shrink = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.95f, 1f, release));
            EmberAt(arcing, 0.65f * (1f - shrink), 2.3f * (1f - shrink));
            // Fires once, when the release completes at second 3.85: the hearth takes the ember
            // and a burst of 12 sparks rises from the mouth.
            if (release >= 1f && !offeringSparked)
            {
                offeringSparked = true;
                carryingEmber = false;
                hearthOccupied = true;
                sparks.transform.localPosition = mouth;
                sparks.Emit(12);
            }
            if (since >= OfferingSeconds) FinishOffering();
        }

        /// <summary>
        /// s is seconds since the reveal began and t is the clock; the ramps below run from 0 to 1
        /// over the descent (3.7–6.5), the spin (6.5–12) and the landing (12–14.3).
        /// </summary>
        private void Reveal(float s, float t)
        {
            if (s >= RevealCutAt && !receivingClose)
            {
                receivingClose = true; FrameReveal(); CutToFrame();
            }
            // After the cut, the ember's target is raised with the frame; a frame top of 5.31
            // gives max(6.5, 6.81) = 6.81 above the dais.
            var dais = CourtCraft.HallDais + Vector3.up * (receivingClose ? Mathf.Max(RevealDisplayAt, revealFrameTop + 1.5f) : RevealDisplayAt);
            // The ember rises out of the cauldron towards the dais; then the hat comes down,
            // turns in the air and lands on the wizard's head.
            var descend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RevealDescentAt, RevealDisplayAt, s));
            var openAndCarry = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RevealDisplayAt, RevealTurnEndAt, s));
            var land = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RevealTurnEndAt, RevealLandAt, s));
            if (standing != null && wizard != null)
            {
                // The head tips back to receive the hat and levels as it lands.
                wizard.PoseShowcase(t);
                // The head tips back 22° and levels out as land reaches 1.
                wizard.Wardrobe?.PoseShowcaseHead(Quaternion.Euler(-22f * (1f - land), 0f, 0f));
            }
            if (s < RevealDescentAt)
            {
                // Before the descent the ember travels from the cauldron to the dais over 1.7 s
                // with a 0.65 hump, then trembles slightly as receive ramps up after 1.9 s.
                var transfer = Mathf.Clamp01(s / 1.7f);
                var receive = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 1.9f) / 1.1f));
                var rest = CourtCraft.HallCauldron + Vector3.up * 1.3f;
                var path = Vector3.Lerp(rest, dais, Mathf.SmoothStep(0f, 1f, transfer));
                path += Vector3.up * (Mathf.Sin(transfer * Mathf.PI) * 0.65f);
                path += new Vector3(Mathf.Sin(s * 2.7f) * 0.018f, Mathf.Sin(s * 3.1f) * 0.012f, Mathf.Sin(s * 2.3f) * 0.018f) * receive;
                EmberAt(path, 1.5f, 8f);
                // Replaces the spin EmberAt just set with a slower, tilting one.
                ember.localRotation = Quaternion.Euler(Mathf.Sin(s * 2.7f) * 2f * receive, s * 28f, Mathf.Sin(s * 3.1f) * 2f * receive);
                if (ring != null) ring.localRotation = Quaternion.Euler(40f, 12f, s * 50f);
            }
            else
            {
                // Once the descent begins the ember is hidden.
                EmberAt(dais, 0f, 0f);
            }
            if (realHat != null && s >= RevealDescentAt)
            {
                realHat.gameObject.SetActive(true);
                var worn = wizard?.Wardrobe?.HeadMount();
                // Without a worn head mount, the dais top stands in as the head and a half turn as
                // its rotation.
                var head = worn != null
                    ? hall.InverseTransformPoint(worn.position)
                    : CourtCraft.HallDais + Vector3.up * 0.66f;
                var localRotationYawNeutral = worn != null
                    ? Quaternion.Inverse(hall.rotation) * worn.rotation
                    : Quaternion.Euler(0f, 180f, 0f);
                // Enter above his real head, rotate into the seat, then descend onto it.
                var wornTarget = CourtCraft.HallDais + Vector3.up *
                    (0.66f + castCenter.y + 1.05f);
                // During the spin the hat sinks a further 0.22.
                var displayTarget = Vector3.Lerp(castArrival, wornTarget, descend) -
                    Vector3.up * (0.22f * openAndCarry);
                var targetPosition = Vector3.Lerp(displayTarget, head + localRotationYawNeutral *
                    castCenter, land);
                // Yaw goes from 135° to 180° during the descent, then one full turn while carried,
                // before easing into the head's rotation.
                var spin = Quaternion.Euler(0f, 135f + 45f * descend +
                    360f * openAndCarry, 0f);
                realHat.localRotation = Quaternion.Slerp(spin,
                    localRotationYawNeutral, land);
                // Subtracting the rotated centre places the hat's measured centre, not the mount
                // origin, on the target, so it turns about its own middle.
                realHat.localPosition = targetPosition - realHat.localRotation * castCenter;
            }
            if (s >= RevealSeconds) FinishReveal();
        }

        /// <summary>
        /// Latched: only the first call acts, whether it comes from the timeline or from Skip.
        /// </summary>
        private void FinishReveal()
        {
            if (revealDone) return;
            revealDone = true;
            Begin(Phase.Done); FrameDais();
            if (ring != null) { ring.SetParent(ember, false); ring.localPosition = Vector3.zero; ring.localScale = Vector3.one; }
            Debug.Log("[Hall] Reveal complete at " + (standing != null ? standing.localPosition.ToString("F2") : "<null>") + " owner=" + (owner != null));
            EmberAt(Vector3.zero, 0f, 0f);
            if (realHat != null) Destroy(realHat.gameObject);
            if (standing != null)
            {
                standing.localPosition = CourtCraft.HallDais + Vector3.up * 0.66f;
                standing.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            // The field is cleared before the call, so a callback that starts another reveal keeps
            // its own new callback.
            var done = revealFinished;
            revealFinished = null;
            done?.Invoke();
        }

        /// <summary>
        /// Floor height from the steps: within 2.4 of the dais centre (0, 21) it is 0.66, within
        /// 3.02 it is 0.44, within 3.6 it is 0.22; otherwise around the pulpit at (−4.6, 16.5) it
        /// is 0.36 within 1.72 and 0.22 within 2.55, and 0 elsewhere.
        /// </summary>
        private void Ground()
        {
            if (standing == null) return;
            // The dais steps around its centre, then the two steps around the pulpit.
            var pad = Vector2.Distance(new Vector2(standing.localPosition.x, standing.localPosition.z), new Vector2(0f, 21f));
            var shelf = Vector2.Distance(new Vector2(standing.localPosition.x, standing.localPosition.z),
                new Vector2(-4.6f, 16.5f));
            var floor = pad < 2.4f ? 0.66f : pad < 3.02f ? 0.44f : pad < 3.6f ? 0.22f : shelf < 1.72f ? 0.36f
                : shelf < 2.55f ? 0.22f : 0f;
            // While walking, the height is the floor plus the hop, and the contact shadow stays on
            // the floor under the rig.
            if (Current == Phase.Approach)
            {
                var bearing = standing.localPosition;
                bearing.y = floor + visitHop.Height;
                standing.localPosition = bearing;
                if (contact != null)
                    { contact.gameObject.SetActive(true); contact.localPosition = new Vector3(bearing.x, floor + 0.008f, bearing.z); }
                return;
            }
            // longest ends up holding the lowest y of any enabled sole vertex in hall space.
            var longest = float.MaxValue;
            var toHall = hall.worldToLocalMatrix;
            foreach (var (transform, vertices, renderer) in soles)
            {
                if (transform == null || renderer == null || !renderer.enabled) continue;
                var path = toHall * transform.localToWorldMatrix;
                foreach (var point in vertices)
                    longest = Mathf.Min(longest, path.MultiplyPoint3x4(point).y);
            }
            // With no enabled soles, the rig keeps the height its phase gave it.
            if (longest == float.MaxValue) return;
            // Shifts the rig so the lowest sole vertex rests on the floor; floor 0.66 with a low
            // point at 0.70 moves the rig down 0.04.
            standing.localPosition += Vector3.up * (floor - longest);
            if (contact != null)
            { contact.gameObject.SetActive(true); contact.localPosition = new Vector3(standing.localPosition.x, floor + 0.008f, standing.localPosition.z); }
        }

        /// <summary>
        /// True when the transform or any parent below the rig root is named "Foot".
        /// </summary>
        private bool UnderFootwear(Transform t)
        {
            for (; t != null && t != standing; t = t.parent)
                if (t.name == "Foot") return true;
            return false;
        }

        private void ResizeTarget(int width, int height)
        {
            // Keeps the current target when its size is unchanged; otherwise the camera lets go of
            // it before it is released.
            if (target != null && target.width == width && target.height == height) return;
            if (target != null)
            {
                lens.targetTexture = null;
                target.Release(); Destroy(target);
            }
            // A half-float HDR colour buffer with a 24-bit depth buffer and 4× multisampling.
            target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGBHalf) { antiAliasing = 4, name = "Hall Lens" };
            target.Create();
            lens.targetTexture = target;
            if (view != null) view.texture = target;
        }

        // ---- construction ----

        private void Build()
        {
            // Builds the hall's geometry at Origin, then adds its camera, grade, ember, particles
            // and contact shadow.
            hall = world.Craft.BuildSyrinoringHall(null, Origin);

            var lensGO = new GameObject("Hall Lens");
            lens = lensGO.AddComponent<Camera>();
            lens.transform.SetParent(hall, false);
            // This FOV is only a starting value; ApplyFrameAspect sets it every frame.
            lens.fieldOfView = 38f; lens.aspect = 16f / 9f;
            lens.nearClipPlane = 0.2f; lens.farClipPlane = 140f;
            lens.clearFlags = CameraClearFlags.SolidColor;
            lens.backgroundColor = new Color(0.04f, 0.08f, 0.13f);
            lens.allowHDR = true;
            // Renders ahead of the other cameras.
            lens.depth = -11f;
            var data = lens.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.requiresDepthTexture = true;
            // The camera's own transform decides which local volumes apply, so it picks up the
            // hall's grade.
            data.volumeTrigger = lensGO.transform;

            // The hall's grade, local to the hall.
            var volumeGO = new GameObject("Hall Grade");
            volumeGO.transform.SetParent(hall, false);
            var zone = volumeGO.AddComponent<BoxCollider>();
            zone.isTrigger = true;
            // In hall space the trigger spans x −50 to 50, y −40 to 60 and z −55 to 95, around all
            // the walkable floor.
            zone.center = new Vector3(0, 10, 20); zone.size = new Vector3(100, 100, 150);
            var volume = volumeGO.AddComponent<Volume>();
            // A local volume with zero blend distance applies fully inside the box and not at all
            // outside it.
            volume.isGlobal = false; volume.priority = 50f; volume.blendDistance = 0f;
            // Created here and destroyed with its components in OnDestroy.
            hallGrade = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = hallGrade;
            var bloom = hallGrade.Add<Bloom>(false);
            bloom.intensity.Override(0.55f); bloom.threshold.Override(0.85f); bloom.scatter.Override(0.7f);
            var vignette = hallGrade.Add<Vignette>(false);
            vignette.intensity.Override(0.22f); vignette.smoothness.Override(0.65f);
            var colour = hallGrade.Add<ColorAdjustments>(false);
            colour.contrast.Override(12); colour.saturation.Override(-8);
            rayLight = hall.Find(CourtCraft.FireBoardGlow)?.GetComponent<Light>();
            heatLight = hall.Find(CourtCraft.HallHeatLight)?.GetComponent<Light>();

            // The ember: two cones tip to tip, with its light, ring, fragments and chip.
            ember = ShapeKit.Socket("Hall Ember", hall, CourtCraft.HallEmber);
            Material emberMaterial = world.Craft.EmberSurface;
            // Two identical frustums, the back one flipped 180° about x, make the double cone.
            var front = ShapeKit.Frustum("Front", ember, Vector3.zero, 0.23f, 0f, 0.29f, emberMaterial, 5);
            front.transform.localScale = Vector3.one;
            var back = ShapeKit.Frustum("Back", ember, Vector3.zero, 0.23f, 0f, 0.29f, emberMaterial, 5);
            back.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            foreach (var r in ember.GetComponentsInChildren<Renderer>()) { r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; }
            var ambient = new GameObject("Ember Ambience");
            emberLight = ambient.AddComponent<Light>();
            emberLight.transform.SetParent(ember, false);
            emberLight.type = LightType.Point; emberLight.range = 6;
            emberLight.color = new Color(1f, 0.62f, 0.22f); emberLight.intensity = 3f;
            emberLight.shadows = LightShadows.None;
            // A runtime material; OnDestroy destroys it.
            ringMaterial = new Material(Resources.Load<Shader>("Universal Render Pipeline/Lit"))
                { name = "Hall Ember Ring" };
            MonolithLook.Dress(ringMaterial, MonolithLook.Surface.Metal);
            ringMaterial.SetColor("_BaseColor", new Color(0.62f, 0.4f, 0.15f));
            // Gives the ring the hall's origin and a shade strength for the hall's soft ground
            // shadow.
            ringMaterial.SetVector(HearthGround.ReceiverOrigin, (Vector4)Origin);
            ringMaterial.SetFloat(HearthGround.ShadowIntensity, 0.65f);
            var rings = ShapeKit.Torus("Bronze Ring", ember, Vector3.zero, 0.62f, 0.022f,
                ringMaterial, 64, 6);
            ring = rings.transform;
            shards = ShapeKit.Socket("Fragments", ember, Vector3.zero);
            // Three fragments, which LateUpdate sets orbiting the ember.
            for (var i = 0; i < 3; i++)
            {
                var go = new GameObject("Fragment");
                go.transform.SetParent(shards, false);
                go.transform.localScale = Vector3.one * 0.11f;
                go.AddComponent<MeshFilter>().sharedMesh = EmberControlParticles.CreateShard();
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = world.Craft.WarmGlow;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }

            // A small box that LateUpdate bobs beside the ember.
            var chipPiece = ShapeKit.Box("Display Chip", ember, new Vector3(0.5f, 0.5f, -0.3f),
                new Vector3(0.1f, 0.08f, 0.1f), world.Craft.CutStone, false);
            chip = chipPiece.transform;

            // Rising glamour dust over the dais.
            var dustGO = new GameObject("Glamour Dust");
            dustGO.transform.SetParent(hall, false);
            // The cone is turned −90° about x so its length, along local +z, points up from just
            // above the dais.
            dustGO.transform.localPosition = CourtCraft.HallDais + Vector3.up * 0.8f;
            dustGO.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            dust = dustGO.AddComponent<ParticleSystem>();
            var main = dust.main;
            main.startLifetime = 16f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.014f, 0.026f);
            main.startColor = new Color(1f, 0.86f, 0.55f);
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.useUnscaledTime = true;
            var emission = dust.emission;
            emission.rateOverTime = 16;
            var shape = dust.shape;
            shape.shapeType = ParticleSystemShapeType.ConeVolume;
            shape.radius = 2.2f; shape.angle = 0f; shape.length = 19f;
            var drift = dust.velocityOverLifetime;
            drift.enabled = true; drift.space = ParticleSystemSimulationSpace.Local;
            drift.x = new ParticleSystem.MinMaxCurve(-0.035f, 0.035f);
            drift.y = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f);
            drift.z = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            var fade = dust.sizeOverLifetime;
            fade.enabled = true;
            fade.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0), new Keyframe(0.1f, 1), new Keyframe(0.9f, 1), new Keyframe(1, 0)));
            var dustRenderer = dustGO.GetComponent<ParticleSystemRenderer>();
            dustRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            dustRenderer.mesh = EmberControlParticles.CreateShard();
            dustRenderer.sharedMaterial = world.Craft.WarmGlow;
            dustRenderer.shadowCastingMode = ShadowCastingMode.Off;
            // Start with the hall already full of dust.
            dust.Simulate(RevealTurnEndAt, true, true);
            dust.Play();

            var sparkGO = new GameObject("Fragment Sparks");
            sparkGO.transform.SetParent(hall, false);
            sparks = sparkGO.AddComponent<ParticleSystem>();
            // Emission is turned off below; the sparks only appear through the 12-particle Emit
            // call in Offer.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var sparkMain = sparks.main;
            sparkMain.playOnAwake = false;
            sparkMain.loop = false;
            sparkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
            sparkMain.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
            sparkMain.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            sparkMain.startColor = new Color(1f, 0.78f, 0.35f);
            sparkMain.gravityModifier = 0.35f;
            sparkMain.maxParticles = 120;
            sparkMain.useUnscaledTime = true;
            sparkMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            var sparkEmission = sparks.emission; sparkEmission.enabled = false;
            var sparkShape = sparks.shape; sparkShape.shapeType = ParticleSystemShapeType.Sphere; sparkShape.radius = 0.4f;
            var sparkRenderer = sparkGO.GetComponent<ParticleSystemRenderer>();
            sparkRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            sparkRenderer.mesh = EmberControlParticles.CreateShard();
            sparkRenderer.sharedMaterial = world.Craft.Inlay;
            sparkRenderer.shadowCastingMode = ShadowCastingMode.Off;

            var contactGO = GameObject.CreatePrimitive(PrimitiveType.Quad);
            contactGO.name = "Visitor Ground Contact";
            // The contact shadow is only a visual, so its collider is removed.
            Destroy(contactGO.GetComponent<Collider>());
            contact = contactGO.transform;
            contact.SetParent(hall, false);
            contact.localRotation = Quaternion.Euler(90f, 0f, 0f);
            contact.localScale = new Vector3(1.4f, 1f, 1f);
            contactMaterial = new Material(Resources.Load<Shader>("Universal Render Pipeline/Unlit"));
            contactMaterial.SetColor("_BaseColor", new Color(0.045f, 0.09f, 0.12f, 0.7f));
            Renderer contactRenderer = contactGO.GetComponent<MeshRenderer>();
            contactRenderer.sharedMaterial = contactMaterial;
            contactRenderer.shadowCastingMode = ShadowCastingMode.Off;
            // Stays hidden until Ground first places it.
            contactGO.SetActive(false);

            hearth = hall.gameObject.AddComponent<HearthPresentation>();
            hearth.Initialize(world, ember);
            // The camera starts on the medium shot, already in place.
            FrameMedium();
            camFrom = camWantFrom; camAt = camWantAt;
        }

        /// <summary>
        /// Destroys what this component created at runtime: the materials, the grade profile and
        /// its effects, the render target (after the camera lets go of it) and the hall root.
        /// </summary>
        private void OnDestroy()
        {
            if (contactMaterial != null) Destroy(contactMaterial);
            if (ringMaterial != null) Destroy(ringMaterial);
            if (hallGrade != null)
            {
                foreach (var component in hallGrade.components) Destroy(component);
                Destroy(hallGrade);
            }
            if (target != null)
            {
                if (lens != null) lens.targetTexture = null;
                target.Release(); Destroy(target);
            }
            if (hall != null) Destroy(hall.gameObject);
        }

    }

    /// <summary>The shader properties of a ground that receives the hall's soft shadow: the floor's centre and how dark it shades.</summary>
    static class HearthGround
    {
        /// <summary>
        /// Property ids looked up once and reused by any material that receives the hall's shadow.
        /// </summary>
        public static readonly int ReceiverOrigin = Shader.PropertyToID("_ReceiverOrigin");
        public static readonly int ShadowIntensity = Shader.PropertyToID("_ShadowIntensity");
    }
}
