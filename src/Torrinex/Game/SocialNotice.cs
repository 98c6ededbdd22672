/*
 * Shows one top-right overlay card for party and troupe events, and rebuilds it only when its
 * content changes. Each LateUpdate picks the first matching notice from PartyService state
 * (countdown, invite, request, accepted, searching, away) and derives a key, text and footer for
 * it. It also times how long the same key has been on screen, and after OpenSeconds it shrinks
 * every notice except the countdown to a compact one-line form. When the combined state string
 * differs from the stored signature, the whole canvas is destroyed and rebuilt through Build and
 * Text; nothing is updated in place.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    [RequireComponent(typeof(PartyService))]
    public sealed class SocialNotice : MonoBehaviour
    {
        /// <summary>
        /// Seconds a key stays in full size before it turns compact. It is also how long an
        /// accepted notice stays up after it was first shown.
        /// </summary>
        private const float OpenSeconds = 12f;
        private GameObject canvas;
        private Font regular;
        private Font bold;
        /// <summary>
        /// The last rendered state string. Comparing against it stops the UI from being rebuilt
        /// every frame.
        /// </summary>
        private string signature;
        /// <summary>
        /// The key on screen now, and the unscaled time it first appeared. Both are reset only when
        /// the key changes.
        /// </summary>
        private string shownKey;
        private float shownAt;
        /// <summary>
        /// Found lazily, and searched for again each frame while it is still null.
        /// </summary>
        private Courtyard world;

        private void LateUpdate()
        {
            var party = PartyService.Instance;
            if (world == null) world = FindFirstObjectByType<Courtyard>();
            // Notices appear only when a Courtyard menu exists and is closed, and no account
            // prompt is up. Otherwise the key stays empty and any card is removed.
            var open = world != null && world.Menu != null && !world.Menu.IsOpen
                && !GameMenu.AccountRequired;
            string key = "", title = "", line = "", footer = "";
            if (open && TutorialGate.SocialAllowed(world)
                && party != null && PlayFabAccount.Instance.SignedIn)
            {
                // In an active online room that is not a party room, the footer names Tab and Esc;
                // otherwise it names the pause binding.
                var pause = OnlineRoom.Active && !OnlineRoom.Instance.PartyRoom
                    ? "Tab: details \u00b7 Esc: find a matchup"
                    : Pause() + ": menu";
                // The branches are in priority order, and only the first match is shown.
                if (party.MatchmakingActive && !party.Searching && !OnlineRoom.Playing)
                {
                    key = "countdown";
                    title = party.MatchSizeLabel + " players are confirmed.";
                    line = "Pull Back cancels before the drop in.";
                }
                else if (party.PendingInvite != null
                    && (!party.Notices.Seen("invite", party.PendingInvite.lobbyId)
                        || shownKey == "invite:" + party.PendingInvite.lobbyId))
                {
                    // An invite stays visible while it is unseen, or while it is already the key
                    // on screen. That way it does not vanish mid-display once it counts as seen.
                    key = "invite:" + party.PendingInvite.lobbyId;
                    title = "Troupe invite";
                    line = party.PendingInvite.from + " would like you to play together.";
                    footer = pause;
                }
                else if (party.Requests.Count > 0)
                {
                    key = "request:" + party.Requests[0].id;
                    title = "Troupe request";
                    line = party.Requests[0].name + " asked to join your Troupe.";
                    footer = pause;
                }
                else if (party.Notices.Pending("accepted", party.AcceptedRevision)
                    || (shownKey == "accepted:" + party.AcceptedRevision
                        && Time.unscaledTime - shownAt <= OpenSeconds))
                {
                    // Take runs below on every frame this key is shown. Once Pending stops
                    // reporting it, the shownKey and shownAt check keeps it up until OpenSeconds
                    // have passed.
                    key = "accepted:" + party.AcceptedRevision;
                    title = "Troupe request accepted";
                    line = party.AcceptedName + " is ready to play with you.";
                    footer = Pause() + ": menu";
                }
                else if (party.Searching && !OnlineRoom.Playing)
                {
                    key = "searching";
                    title = "Matching a " + party.MatchSizeLabel + " game";
                    // The elapsed search time as minutes:seconds, for example 75.4 gives "1:15".
                    line = Clock(party.SearchSeconds);
                }
                else if (party.Away && !OnlineRoom.Active)
                {
                    key = "away";
                    title = party.LeaderName + " is away";
                    line = "Currently " + party.Where;
                    footer = Pause() + ": menu   Away matchmaking follows that leader.";
                }
            }
            // The timer restarts only when the key changes. The searching key keeps its start time
            // while its clock text changes.
            if (key != shownKey)
            {
                shownKey = key;
                shownAt = Time.unscaledTime;
            }
            // The key can start with "accepted:" only when party was non-null above.
            if (key.StartsWith("accepted:"))
                party.Notices.Take("accepted", party.AcceptedRevision);
            // Searching is always compact and the countdown never is. Any other key turns compact
            // once it has been shown for more than OpenSeconds.
            bool compact = key.StartsWith("searching")
                || (key.Length > 0 && key != "countdown" && Time.unscaledTime - shownAt > OpenSeconds);
            // The compact flag is part of the state, so the collapse after OpenSeconds causes
            // exactly one rebuild. The searching clock text causes one rebuild per second.
            string state = key.Length == 0
                ? ""
                : key + "\n" + line + "\n" + footer + "\n" + compact;
            if (state == signature) return;
            signature = state;
            // The old canvas is removed before any rebuild, so an empty key leaves nothing on
            // screen.
            if (canvas != null) Destroy(canvas);
            if (key.Length == 0) return;
            Build(title, line, footer, compact);
        }

        /// <summary>
        /// The gamepad label is used only when a local wizard and local input exist and the input
        /// is using a gamepad.
        /// </summary>
        private string Pause()
            => ControlBindings.Label(GameAction.Pause,
                world != null && world.LocalWizard != null
                && world.LocalInput != null && world.LocalInput.UsingGamepad);

        /// <summary>
        /// Negative values clamp to zero and fractions are dropped, for example 125.9 gives "2:05".
        /// </summary>
        private static string Clock(float seconds)
        {
            var total = Mathf.Max(0, (int)seconds);
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        private void Build(string title, string line, string footer, bool compact)
        {
            // Fonts load once. Regular falls back to built-in Arial, and bold falls back to
            // regular.
            if (regular is null)
                regular = Resources.Load<Font>(Strings.HudFontPath)
                    ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (bold is null) bold = Resources.Load<Font>(Strings.HudBoldFontPath) ?? regular;
            canvas = new GameObject("Social notice Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            canvas.transform.SetParent(transform, false);
            var root = canvas.GetComponent<Canvas>();
            root.renderMode = RenderMode.ScreenSpaceOverlay;
            root.sortingOrder = 95;
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);
            // Scaling follows screen height only, against a 1600x900 reference.
            scaler.matchWidthOrHeight = 1f;
            // Compact cards are 340 by 52. Full cards are 400 wide, and 124 tall with a footer or
            // 94 without one.
            float width = compact ? 340 : 400, height = compact ? 52 : footer.Length > 0 ? 124 : 94;
            var panel = new GameObject("Social panel",
                typeof(RectTransform), typeof(Image));
            var shell = (RectTransform)panel.transform;
            shell.SetParent(canvas.transform, false);
            // Pinned by its top-right corner, 24 units from the right edge and 72 from the top.
            shell.anchorMin = shell.anchorMax = shell.pivot = new Vector2(1f, 1f);
            shell.anchoredPosition = new Vector2(-24f, -72f);
            shell.sizeDelta = new Vector2(width, height);
            panel.GetComponent<Image>().color = MenuArt.Surface;
            var accent = new GameObject("Accent", typeof(RectTransform), typeof(Image));
            var marker = (RectTransform)accent.transform;
            marker.SetParent(shell, false);
            // A 4-unit gold stripe that stretches the full height of the panel's left edge.
            marker.anchorMin = Vector2.zero;
            marker.anchorMax = new Vector2(0f, 1f);
            marker.pivot = new Vector2(0, 0.5f);
            marker.sizeDelta = new Vector2(4, 0);
            marker.anchoredPosition = Vector2.zero;
            accent.GetComponent<Image>().color = CourtStyle.Gold;
            // The line is added after a middle dot only for titles starting with "Troupe". A
            // compact searching or away card shows its title alone.
            if (compact)
                Text(shell, title + (line.Length > 0 && title.StartsWith("Troupe") ? " \u00b7 " + line : ""),
                    20, 14, width - 36, 24, 17, true, MenuArt.Primary);
            else
            {
                Text(shell, title, 20, 14, width - 36, 22, 16, true, MenuArt.Primary);
                Text(shell, line, 20, 40, width - 36, 32, 23, true, MenuArt.Text);
                if (footer.Length > 0) Text(shell, footer, 20, 84, width - 36, 26, 18, false, MenuArt.Text);
            }
        }

        /// <summary>
        /// Positions y downward from the parent's top-left corner. Text overflows on both axes
        /// instead of wrapping, and it does not block raycasts.
        /// </summary>
        private void Text(RectTransform parent, string value, float x, float y,
            float w, float h, int size, bool strong, Color color)
        {
            var go = new GameObject("Social text", typeof(RectTransform), typeof(Text));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            var label = go.GetComponent<Text>();
            label.font = strong ? bold : regular;
            label.fontSize = size;
            label.color = color;
            label.text = value;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.alignment = TextAnchor.UpperLeft;
            label.raycastTarget = false;
        }
    }
}
