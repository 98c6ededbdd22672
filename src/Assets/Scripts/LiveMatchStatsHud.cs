/*
 * Builds and drives a hold-to-show scoreboard overlay for a duel match. Initialize creates a
 * screen-space canvas holding a centered panel with column headers, two team bands, six seat rows
 * of eight cells and a footer, plus a corner hint, then hides all of it. Initialize must run
 * first, because LateUpdate returns early while the canvas is null. Each LateUpdate decides
 * whether the overlay may appear at all, shows the panel only while the stats binding is held and
 * the hint otherwise, and throttles refreshes. On refresh it gathers per-seat ping and loss into
 * reusable arrays and hands them to Present, which positions the rows and fills the cells.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed class LiveMatchStatsHud : MonoBehaviour
    {
        private readonly RectTransform[] _teamHeaders = new RectTransform[2];
        private readonly Text[] _teamScores = new Text[2];
        private readonly RectTransform[] _rows = new RectTransform[6];
        /// <summary>
        /// Indexed [seat, column]; columns are name, score, goals, assists, saves, connection,
        /// uplink loss and downlink loss, in the order Present fills them.
        /// </summary>
        private readonly Text[,] _cells = new Text[6, 8];
        /// <summary>
        /// Per-seat buffers refilled each refresh; -1 means no figure and makes Present show a
        /// placeholder.
        /// </summary>
        private readonly int[] _pings = new int[6];
        private readonly int[] _up = new int[6];
        private readonly int[] _down = new int[6];

        private Courtyard _world;
        private MatchExperience _experience;
        private Canvas _canvas;
        private RectTransform _panel;
        private Text _title, _hint, _footer;
        /// <summary>
        /// Unscaled time before which LateUpdate skips refreshing, unless the panel has just
        /// opened.
        /// </summary>
        private float _refreshAt;
        private Font _regular, _bold;

        public bool Showing
        {
            get { return _panel != null && _panel.gameObject.activeSelf; }
        }

        public Canvas Canvas
        {
            get { return _canvas; }
        }

        /// <summary>
        /// Reads back a cell's current text; seat ranges 0–5 and column 0–7, and the cells only
        /// exist after Initialize.
        /// </summary>
        public string Cell(int seat, int column) { return _cells[seat, column].text; }

        public void Initialize(Courtyard owner)
        {
            _world = owner;
            _experience = owner.GetComponent<MatchExperience>();
            _regular = Resources.Load<Font>("Fonts/Graph35-Regular_Lt");
            _bold = Resources.Load<Font>("Fonts/Graph35-Heavy_Lt");

            GameObject canvasObject = new GameObject("LiveMatchStatsCanvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            canvasObject.transform.SetParent(transform, false);
            _canvas = canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 12;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            CanvasGroup group = canvasObject.GetComponent<CanvasGroup>();
            // The overlay takes no pointer input, so clicks pass through to whatever is
            // underneath.
            group.blocksRaycasts = group.interactable = false;

            // Rect anchors at the top-left, so the panel is re-anchored to the screen center on
            // the next line.
            _panel = Rect(canvasObject.transform, "Panel", 0f, 0f, 1264f, 670f);
            _panel.pivot = _panel.anchorMax = _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;
            MenuArt.Panel(_panel, MenuArt.Surface, false).raycastTarget = false;
            _title = Label(_panel, Strings.Time.StatsTimed, 32f, 22f, 1200f, 44f, 30, true, TextAnchor.MiddleLeft);
            string[] headers = { Strings.Time.StatName, Strings.Time.StatScore,
                Strings.Time.StatGoals, Strings.Time.StatAssists, Strings.Time.StatSaves, Strings.Time.StatPing,
                Strings.Time.StatLoss, Strings.Time.StatLoss };
            // Starts and widths are shared by the headers and every seat cell so the columns line
            // up; the score column, for example, spans x 390 to 478.
            float[] starts = { 32f, 390f, 490f, 580f, 670f, 770f, 900f, 1050f };
            float[] widths = { 340f, 88f, 78f, 78f, 78f, 108f, 138f, 182f };
            for (int i = 0; i < headers.Length; i++)
                Label(_panel, headers[i], starts[i], 80f, widths[i], 32f, 19,
                    true, i == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
            for (int team = 0; team < 2; team++)
            {
                // Created at y 0; Present moves each band to its place on every refresh.
                RectTransform header = _teamHeaders[team] = Rect(_panel, "Team" + team, 32f, 0f, 1200f, 34f);
                Image band = header.gameObject.AddComponent<Image>();
                band.color = Color.Lerp(MenuArt.Surface, PlayerNameTags.TeamColor(team), 0.15f);
                band.raycastTarget = false;
                Label(header, team == 0 ? Strings.Time.Blue : Strings.Time.Red, 12f, 0f, 1000f, 34f, 21, true, TextAnchor.MiddleLeft);
                _teamScores[team] = Label(header, "", 1050f, 0f, 134f, 34f, 21, true, TextAnchor.MiddleRight);
            }
            for (int seat = 0; seat < _rows.Length; seat++)
            {
                // Rows also start at y 0 and are positioned and shown or hidden by Present.
                RectTransform row = _rows[seat] = Rect(_panel, "Seat" + seat, 0f, 0f, 1264f, 54f);
                for (int column = 0; column < headers.Length; column++)
                {
                    // Cells start with the bullet placeholder, and only the score column (column
                    // 1) uses the bold font.
                    _cells[seat, column] = Label(row, Strings.BulletedItem, starts[column], 0f, widths[column], 54f,
                        column == 0 ? 21 : 22, column == 1,
                        column == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
                    _cells[seat, column].horizontalOverflow = HorizontalWrapMode.Wrap;
                }
            }
            _footer = Label(_panel, "", 32f, 0f, 1200f, 70f, 19, false, TextAnchor.MiddleLeft);
            _footer.color = MatchMenuTheme.Muted;

            _hint = Label(canvasObject.transform, "", 0f, 0f, 410f, 36f, 18, true, TextAnchor.MiddleRight);
            _hint.rectTransform.pivot = _hint.rectTransform.anchorMax = _hint.rectTransform.anchorMin = new Vector2(1f, 0f);
            _hint.rectTransform.anchoredPosition = new Vector2(-32f, 18f);
            _hint.color = MenuArt.Surface;
            Shadow shadow = _hint.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1f, -1f);
            // Both start hidden; LateUpdate enables the canvas once the match allows it.
            _panel.gameObject.SetActive(false);
            _canvas.enabled = false;
        }

        /// <summary>
        /// True when either the keyboard and mouse binding or the overlay gamepad binding reads
        /// above 0.5; a null input counts as not held.
        /// </summary>
        internal static bool Held(WizardInput input)
        {
            return input != null && ((input.KeyboardAvailable
                && ControlBindings.Value(GameAction.MatchStats, Keyboard.current, Mouse.current, null, false) > 0.5f)
                || (input.OverlayGamepad != null && ControlBindings.Value(
                    GameAction.MatchStats, null, null, input.OverlayGamepad, true) > 0.5f));
        }

        private void LateUpdate()
        {
            if (_canvas == null) return;
            // The overlay is allowed only in a duel with a live session, and only when no menu,
            // pause, tutorial, spectating, goal replay, arrival curtain or onboarding card is
            // active.
            bool showable = _world != null && _world.isActiveAndEnabled && _world.Trials != null && _world.Trials.Duel
                && !_world.TutorialActive && _world.Menu != null && _world.Menu.HasSession && !_world.Menu.IsOpen
                && _world.LocalInput != null && !_world.LocalInput.Paused && !_world.Trials.MenuOpen
                && !_world.Trials.PresentationBusy && !OnlineRoom.Watching
                && (_world.GoalReplays == null || !_world.GoalReplays.Showing) && !ArrivalCurtain.Up
                && !OnboardingMatch.CardUp;
            _canvas.enabled = showable;
            if (!showable)
            {
                // Deactivating the panel keeps Showing false, so the next hold after the overlay
                // comes back counts as a fresh open and refreshes at once.
                _panel.gameObject.SetActive(false);
                return;
            }
            bool held = Held(_world.LocalInput);
            // Read before the panel's active state changes, so it compares this frame's hold with
            // the previous frame.
            bool justOpened = held && !Showing;
            _panel.gameObject.SetActive(held);
            _hint.gameObject.SetActive(!held);
            // Refreshes at most every 0.25 s; if the last refresh was at t=10.0, frames before
            // 10.25 are skipped unless the panel just opened.
            if (!justOpened && Time.unscaledTime < _refreshAt) return;
            _refreshAt = Time.unscaledTime + 0.25f;
            string binding = ControlBindings.Hint(GameAction.MatchStats);
            // An unbound action leaves the hint empty rather than naming a missing key.
            Set(_hint, binding == Strings.Time.Unbound ? "" : Strings.Time.HoldStatsPrefix + binding + Strings.Time.HoldStatsSuffix);
            // While the panel is closed, only the hint is refreshed.
            if (!held) return;
            OnlineRoom room = _world.Networked ? OnlineRoom.Instance : null;
            for (int seat = 0; seat < 6; seat++)
            {
                // Offline, every figure is -1, so Present shows placeholders instead of numbers.
                _pings[seat] = room != null ? room.PlayerPingMilliseconds(seat) : -1;
                _up[seat] = room != null ? room.PlayerDiagnosticLossPermille(seat, true) : -1;
                _down[seat] = room != null ? room.PlayerDiagnosticLossPermille(seat, false) : -1;
            }
            // Offline bot mode marks every seat except seat 0; with 4 seats, (1<<4)-1 = 15 and
            // clearing bit 0 gives 14, which sets bits 1, 2 and 3.
            int bots = room != null ? room.BotMask
                : _world.SecondPlayer == SecondPlayerMode.Bot
                    ? ((1 << _world.Seats) - 1) & ~1 : 0;
            Present(_experience.Report, _world.Seats, room != null,
                room != null ? room.HostSeat : -1, bots, _pings, _up, _down, binding,
                _world.FieldMaskFromSimulation());
        }

        /// <summary>
        /// Public so the table can be filled directly; the default fieldMask of 63 sets the low six
        /// bits, one per seat.
        /// </summary>
        public void Present(MatchReport report, int count, bool networked, int host, int bots,
            int[] ping, int[] uplink, int[] downlink, string binding, int fieldMask = 63)
        {
            // The seat count is clamped to 2–6 before use.
            count = Mathf.Clamp(count, 2, 6);
            // Running offset downward from the panel top, starting below the column headers at 80
            // with height 32.
            float y = 120f;
            Set(_title, Strings.Time.StatsTimed);
            for (int team = 0; team < 2; team++)
            {
                _teamHeaders[team].anchoredPosition = new Vector2(32f, -y);
                y += 38f;
                Set(_teamScores[team], report?.score != null && report.score.Length > team
                    ? report.score[team] + (report.score[team] == 1 ? Strings.Time.PointSuffix : Strings.Time.PointsSuffix)
                    : Strings.BulletedItem);
                // Seats alternate between teams: team 0 lists seats 0, 2 and 4, and team 1 lists
                // seats 1, 3 and 5.
                for (int seat = team; seat < 6; seat += 2)
                {
                    // A row is hidden when its seat is at or past count or its bit is absent from
                    // fieldMask.
                    bool shown = seat < count && (fieldMask & Teams.Bit(seat)) != 0;
                    _rows[seat].gameObject.SetActive(shown);
                    if (!shown) continue;
                    _rows[seat].anchoredPosition = new Vector2(0f, -y); y += 54f;
                    string row = report?.names != null && seat < report.names.Length ? report.names[seat] : null;
                    // An empty or missing name falls back to Strings.Wizard plus the 1-based seat
                    // number, so seat 2 uses 3.
                    Set(_cells[seat, 0], string.IsNullOrEmpty(row) ? Strings.Wizard + (seat + 1) : row);
                    MatchStats stat = report?.players != null && seat < report.players.Length ? report.players[seat] : null;
                    // Without a stats entry for the seat, each number column shows the
                    // placeholder.
                    Set(_cells[seat, 1], stat?.points.ToString() ?? Strings.BulletedItem);
                    Set(_cells[seat, 2], stat?.goals.ToString() ?? Strings.BulletedItem);
                    Set(_cells[seat, 3], stat?.assists.ToString() ?? Strings.BulletedItem);
                    Set(_cells[seat, 4], stat?.saves.ToString() ?? Strings.BulletedItem);
                    bool computer = (bots & Teams.Bit(seat)) != 0;
                    int milliseconds = Value(ping, seat);
                    // The bot label wins over the local label, and only human seats in a networked
                    // match get a connection label.
                    Set(_cells[seat, 5], computer ? Strings.Time.Bot
                        : !networked ? Strings.Time.Local
                        : MatchHudStatus.ConnectionLabel(milliseconds, seat == host, false));
                    // Bots, offline seats and the host all get the -1 ink, so only remote human
                    // seats are colored by ping.
                    _cells[seat, 5].color = MatchHudStatus.PingInk(
                        networked && !computer && seat != host ? milliseconds : -1);
                    // Loss is likewise shown only for networked human seats other than the host.
                    Set(_cells[seat, 6], Loss(networked && !computer && seat != host ? Value(uplink, seat) : -1));
                    Set(_cells[seat, 7], Loss(networked && !computer && seat != host ? Value(downlink, seat) : -1));
                }
                // Adds a 10-unit gap after each team block.
                y += 10f;
            }
            _footer.rectTransform.anchoredPosition = new Vector2(32f, -(y + 10f));
            Set(_footer, (networked ? Strings.Time.StatsClientHint : Strings.Time.StatsPeerHint)
                + Strings.Time.StatsBindingPrefix + binding + Strings.Time.StatsBindingSuffix);
            // Height follows the visible rows: with one row per team, y goes
            // 120→158→212→222→260→314→324, so the footer sits at 334 and the panel is 426 tall.
            _panel.sizeDelta = new Vector2(1264f, y + 102f);
        }

        private static int Value(int[] values, int seat)
        {
            // A null array, or one shorter than the seat index, yields -1.
            return values != null && seat < values.Length ? values[seat] : -1;
        }

        internal static string Loss(int permille)
        {
            // Permille becomes a one-decimal percent in invariant culture: 37 gives 3.7, and 1500
            // is clamped to 100.0; negative values show the placeholder.
            return permille < 0 ? Strings.BulletedItem
                : (Mathf.Clamp(permille, 0, 1000) / 10f).ToString("0.0", CultureInfo.InvariantCulture) + Strings.Time.PercentSign;
        }

        private static void Set(Text text, string value)
        {
            // The text is assigned only when it differs from the current value.
            if (text.text != value) text.text = value;
        }

        private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Top-left pivot and anchors, with y given downward and negated, so callers lay out in
            // top-down panel units.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private Text Label(Transform parent, string text, float x, float y, float width, float height,
            int size, bool strong = false, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // The new GameObject is named after the label's initial text.
            Text label = Rect(parent, text, x, y, width, height).gameObject.AddComponent<Text>();
            label.text = text;
            label.font = strong ? _bold : _regular;
            label.fontSize = size;
            label.color = MenuArt.Ink;
            label.alignment = alignment;
            label.raycastTarget = false;
            // Rich text is off, so names containing angle brackets display literally.
            label.supportRichText = false;
            return label;
        }

        private void OnDisable()
        {
            // LateUpdate enables the canvas again on its next showable frame.
            if (_canvas != null) _canvas.enabled = false;
        }
    }
}
