/*
 * Builds screen-space name plates over wizards and keeps them placed and faded each frame. Start
 * makes one plate per viewer/target pair: in split screen each wizard views every other wizard, or
 * all of them while spectating. Otherwise only the local wizard views, with a plate for every
 * slot, its own included. LateUpdate gates the whole canvas on match, menu and preference state
 * and refreshes each plate's text, style and size. It projects the target through the viewer's or
 * spectator's camera and clamps the plate inside that viewport, fading it toward EmberClearance
 * while CoversEmber reports overlap with the local Ember.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Torrinex;

namespace Torrinex
{
public sealed class PlayerNameTags : MonoBehaviour
{
    /// <summary>
    /// One plate for one viewer/target pair; plateFont keeps the built-in font so the label can
    /// switch back from the floating font, and clear is the current Ember fade factor.
    /// </summary>
    private sealed class Tag
    {
        public WizardMotor viewer;
        public WizardMotor player;
        public Image background;
        public Outline outline;
        public Font plateFont;
        public int slot;
        public Text label;
        public RectTransform rect;
        public CanvasGroup group;
        public float clear = 1f;
    }

    public Courtyard world;
    public Canvas Canvas { get; private set; }
    private readonly List<Tag> tags = new List<Tag>();
    /// <summary>
    /// The name leaves room for the clarification ring around a contested Ember. A tag never hides
    /// the object it names, and a partly blocked Ember may still be recovered.
    /// </summary>
    public const float EmberClearance = 0.15f;
    private const float EmberWorldRadius = 0.5f;
    /// <summary>
    /// Screen pixels before canvas scaling, added to the Ember's projected radius.
    /// </summary>
    private const float EmberScreenMargin = 10f;
    /// <summary>
    /// Used as a lerp factor per frame: at 60 fps it is 1/60 × 10 ≈ 0.17, clamped to 1 on long
    /// frames.
    /// </summary>
    private const float FadePerSecond = 10f;
    /// <summary>
    /// Loaded once on first floating use and shared by every instance; if loading returns null, the
    /// plate's own font is used.
    /// </summary>
    private static Font floatingFont;

    public static Color TeamColor(int team) => Teams.TeamColor(team);

    private void Start()
    {
        var canvasObj = new GameObject(Words.WC025, typeof(RectTransform), typeof(Canvas));
        // Layer 5 is Unity's built-in UI layer.
        canvasObj.layer = 5;
        canvasObj.transform.SetParent(transform, false);
        Canvas = canvasObj.GetComponent<Canvas>();
        Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        Canvas.sortingOrder = 5;
        // Without a second wizard the canvas exists but gets no plates.
        if (world.Second == null) return;
        bool spectating = OnlineRoom.Watching;
        foreach (var player in world.Wizards)
        {
            if (!world.SplitScreen && player != world.LocalWizard) continue;
            for (int slot = 0; slot < world.Wizards.Length; slot++)
            {
                var wizard = world.Wizards[slot];
                // A split-screen viewer gets no plate for itself unless spectating.
                if (world.SplitScreen && player == wizard && !spectating) continue;
                var plateObj = new GameObject(Words.WGa + (slot + 1) + Words.WC025, typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
                plateObj.layer = 5; var plate = (RectTransform)plateObj.transform;
                plate.SetParent(canvasObj.transform, false); plate.anchorMin = plate.anchorMax = Vector2.zero;
                plate.sizeDelta = new Vector2(138, 28);
                var badge = plateObj.GetComponent<Image>(); badge.color = TeamColor(Teams.TeamOf(slot)); badge.raycastTarget = false;
                var textObj = new GameObject(Words.D, typeof(RectTransform), typeof(Text)) { layer = 5 };
                var rect = (RectTransform)textObj.transform; rect.SetParent(plate, false);
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
                var label = textObj.GetComponent<Text>(); label.font = Resources.GetBuiltinResource<Font>(Words.mq); label.fontSize = 16;
                label.fontStyle = FontStyle.Bold; label.alignment = TextAnchor.MiddleCenter;
                label.color = new Color(.06f, .07f, .1f); label.raycastTarget = false; label.supportRichText = false;
                // Placeholder only; LateUpdate rewrites the text every frame.
                label.text = slot == 1 && world.SecondPlayer == SecondPlayerMode.Bot ? Words.WGB : Words.WC026 + (slot + 1);
                var group = plateObj.GetComponent<CanvasGroup>();
                group.interactable = group.blocksRaycasts = false;
                var outline = textObj.AddComponent<Outline>();
                // The outline starts off; LateUpdate enables it only in hangouts, where the badge
                // background is hidden instead.
                outline.effectColor = new Color(.02f, .1f, .14f, .95f); outline.effectDistance = new Vector2(2, -2); outline.enabled = false;
                tags.Add(new Tag
                {
                    viewer = player,
                    player = wizard,
                    rect = plate,
                    slot = slot,
                    label = label,
                    group = group,
                    background = badge,
                    outline = outline,
                    plateFont = label.font
                });
            }
        }
    }

    private void LateUpdate()
    {
        if (Canvas == null) return;
        bool floating = OnlineRoom.InHangout;
        // Shown only in a duel or hangout, with no presentation, arrival, curtain or goal replay
        // running; outside hangouts it also needs the game unpaused and no menu open, and the
        // player's preference can hide it.
        Canvas.enabled = world.Trials != null && (world.Trials.Duel || floating)
            && !world.Trials.PresentationBusy && !OnboardingArrival.Playing && !ArrivalCurtain.Up && (world.GoalReplays == null || !world.GoalReplays.Showing) && (floating
                || (!world.LocalInput.Paused && (world.Menu == null || !world.Menu.IsOpen)))
            && NameTagPreferences.Shown;
        if (!Canvas.enabled) return;
        var target = Canvas.renderMode == RenderMode.ScreenSpaceCamera && Canvas.worldCamera != null
            ? Canvas.worldCamera.targetTexture : null;
        float screenHeight = target != null ? target.height : Screen.height;
        // Scale follows height against 900 px: 1080 gives 1.2, 540 clamps 0.6 up to 0.7, and 2160
        // clamps 2.4 down to 2.
        float scale = Mathf.Clamp(screenHeight / 900, .7f, 2);
        Canvas.scaleFactor = scale;
        float size = NameTagPreferences.Size, opacity = NameTagPreferences.Opacity;
        float fade = Mathf.Clamp01(Time.unscaledDeltaTime * FadePerSecond);
        foreach (var item in tags)
        {
            var viewer = world.SplitScreen ? item.viewer : world.LocalWizard;
            // Parked wizards and the viewer's own wizard are hidden by alpha alone; their plate
            // objects keep their last active state.
            if (item.player.Parked || item.player == viewer && !OnlineRoom.Watching) { item.group.alpha = 0; continue; }
            // Online games use the room's name for the slot, bot slots the trial's bot name, and
            // local slot 0 the saved identity; an empty result falls back to a numbered label.
            string online = world.Networked ? OnlineRoom.Instance.FinishedPlayerName(item.slot)
                : (item.slot >= 1 && world.SecondPlayer == SecondPlayerMode.Bot ? world.Trials.LocalBotNameFor(item.slot) : (item.slot == 0 ? PlayerIdentity.Current : Words.E));
            item.label.text = !string.IsNullOrEmpty(online) ? online : Words.WC026 + (item.slot + 1);
            item.background.color = TeamColor(Teams.TeamOf(item.slot));
            item.background.enabled = !floating;
            item.outline.enabled = floating;
            item.label.color = floating ? MenuArt.Surface : new Color(.06f, .07f, .1f);
            item.label.font = floating ? (floatingFont ??= Resources.Load<Font>(Words.WRd) ?? item.plateFont) : item.plateFont;
            item.label.fontSize = Mathf.RoundToInt(16 * size);
            // Width hugs the text plus 24 × size padding, clamped to 100–260 × size; at size 1, 50
            // px of text gives a 100-wide plate.
            item.rect.sizeDelta = new Vector2(Mathf.Clamp(item.label.preferredWidth + 24 * size, 100 * size, 260 * size), 28 * size);
            var camera = OnlineRoom.Watching && SpectatorView.Current != null ? SpectatorView.Current.Lens : viewer.view.GetComponent<Camera>();
            // The anchor is 2.35 units above the wizard's pivot; viewport x and y run 0–1 and z is
            // depth in front of the camera.
            Vector3 screen = camera.WorldToViewportPoint(item.player.transform.position + Vector3.up * 2.35f);
            bool visible = screen.z > camera.nearClipPlane && screen.x >= 0 && screen.x <= 1 && screen.y >= 0 && screen.y <= 1;
            // The wizard the spectator camera follows gets no plate.
            if (OnlineRoom.Watching && SpectatorView.Current != null && SpectatorView.Current.Following == item.player) visible = false;
            item.rect.gameObject.SetActive(visible);
            if (!visible) continue;
            var viewport = camera.pixelRect;
            var half = item.rect.sizeDelta * (scale * .5f);
            // half.y is 14 × size × scale, so this is 14 × scale × (size − 1): zero at size 1, and
            // larger plates rise so their bottom edge stays near the head point.
            float yOffset = half.y - 14 * scale;
            // Clamped in pixels so the whole plate stays inside the camera's viewport, then
            // divided by scale because canvas units are pixels over scaleFactor.
            var p = new Vector2(Mathf.Clamp(viewport.x + screen.x * viewport.width, viewport.xMin + half.x, viewport.xMax - half.x),
                Mathf.Clamp(viewport.y + screen.y * viewport.height + yOffset, viewport.yMin + half.y, viewport.yMax - half.y));
            item.rect.anchoredPosition = p / scale;
            bool covered = world.LocalEmber != null &&
                CoversEmber(camera, NetworkSimulation.RenderPosition(world.LocalEmber.transform), p, half, EmberScreenMargin * scale);
            // Eases toward the target each frame, so the plate dims and recovers smoothly rather
            // than flickering.
            item.clear = Mathf.Lerp(item.clear, covered ? EmberClearance : 1, fade);
            item.group.alpha = opacity * item.clear;
        }
    }

    /// <summary>The name's footprint, including its protected ring around the projected Ember.</summary>
    public static bool CoversEmber(Camera camera, Vector3 ember, Vector2 center, Vector2 half, float margin)
    {
        // Everything runs in screen pixels; an Ember behind the near plane never counts as
        // covered.
        var ball = camera.WorldToScreenPoint(ember);
        if (ball.z <= camera.nearClipPlane) return false;
        // The projected radius is measured by offsetting the Ember along the camera's up axis, so
        // it shrinks with distance.
        float ringPixels = Vector2.Distance(ball, camera.WorldToScreenPoint(ember + camera.transform.up * EmberWorldRadius)) + margin;
        // This is the plate rectangle's nearest point to the Ember centre; a centre inside the
        // plate gives distance zero.
        var closest = new Vector2(Mathf.Clamp(ball.x, center.x - half.x, center.x + half.x),
            Mathf.Clamp(ball.y, center.y - half.y, center.y + half.y));
        return (closest - (Vector2)ball).sqrMagnitude < ringPixels * ringPixels;
    }
}
}
