/*
 * Builds the career page of the game menu and the detail cards behind it. BuildCareerPage fills
 * title and sub, adds one summary row per statistic through Hero, and stores each row's
 * card-building delegate in careerCards; a null entry there means no card for that index.
 * ShowCareerCard runs the stored delegate into a fresh masked panel, measures what it drew and
 * adds scrolling only when the content is taller than the panel. The card builders chain CardHead,
 * Tiles and Lines through a running y offset, each returning where the next block starts. A cloud
 * refresh starts at most once per account revision and calls BuildPage when it finishes, if the
 * menu is still on this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        void BuildCareerPage(ref string title, ref string sub)
        {
            var exp = world.GetComponent<MatchExperience>();
            bool cloud = exp.CloudCareer;
            var p = AccountCareer(exp);
            var totals = p.totals;
            // Resetting careerCardShown to -1 makes the next ShowCareerCard call rebuild even for
            // the same index, and clearing careerScroll stops UpdateCareerScroll from driving a
            // view that belonged to the old page.
            careerCards.Clear();
            careerCardShown = -1;
            careerScroll = null;
            int revision = PlayFabAccount.Instance.Revision;
            // A new account revision clears the refreshed flag, so a sign-in change triggers one
            // new cloud refresh on the next build.
            if (careerRefreshRevision != revision)
            {
                careerRefreshed = false;
                careerRefreshRevision = revision;
            }
            // The flag is set before the call, and the returned task is not awaited, so rebuilds
            // that happen while the refresh is running do not start a second one.
            if (cloud && PlayFabAccount.Instance.SignedIn && !careerRefreshed)
            {
                careerRefreshed = true;
                RefreshCareerPage();
            }
            var (level, toNext, need) = CareerLevels.Progress(p.xp);
            title = cloud ? P.career.my() : P.career.tab();
            // A local career always counts as loaded; only the cloud career waits on
            // PlayFabCareer.
            bool loaded = !cloud || PlayFabCareer.Instance.Loaded;
            // While loading, the subtitle shows the career notice; afterwards it shows the current
            // level, the toNext and need figures, and the next level, plus an extra suffix for the
            // local career.
            sub = !loaded
                ? exp.CareerNotice
                : P.career.level() + level + P.symbol.sep() + toNext.ToString(P.format.n0()) + P.career.xp() + need.ToString(P.format.n0()) + P.career.toLevel() + (level + 1) + (cloud ? P.copy.empty() : P.career.sign());

            // When PlayTimeTracker.Instance is null, View receives a null store.
            var time = PlayTimeSync.View(PlayTimeTracker.Instance?.Store);
            Hero(P.career.time(), PlayTimeRecord.Hours(time.Total), c => TimeCard(c, time));

            // Signed out of a cloud career: a sign-in row replaces all statistics, and its null
            // entry means selecting it opens no card.
            if (cloud && !PlayFabAccount.Instance.SignedIn)
            {
                careerCards.Add(null);
                Add(P.career.sign_in(), P.career.sign_in_hint(), GoSignIn, P.copy.empty(), false);
            }
            else if (!loaded)
            {
                careerCards.Add(null);
                // A notice that starts with the session-expired text gets its own title; the row's
                // action retries the refresh.
                Add(PlayFabCareer.Instance.Notice.StartsWith(P.account.session_expired()) ? P.career.session_expired() : P.career.loading(), exp.CareerNotice,
                    () => PlayFabCareer.Instance.RefreshAsync(), P.copy.empty(), false);
            }

            if (loaded)
            {
                // Statistic rows need loaded data and, for a cloud career, a signed-in account.
                if (!cloud || PlayFabAccount.Instance.SignedIn)
                {
                    Hero(P.career.record(), p.matches == 0 ? P.common.r0() : p.wins + P.player.dash() + p.losses, c => RecordCard(c, p));
                    Hero(P.weapon.scoring(), Count(totals.goals, P.weapon.goal(), null), c => ScoringCard(c, p));
                    Hero(P.copy.defense(), Count(totals.saves, P.copy.stops(), null), c => DefenseCard(c, p));
                    // The headline shows strike timing as a percentage when any strikes exist;
                    // otherwise it falls back to the catch count.
                    Hero(P.career.mechanics(), totals.strikes > 0 ? Percent(totals.strikeHits, totals.strikes) + P.copy.timing() : Count(totals.catches, P.copy.catch_word(), P.copy.catches()), c => MechanicsCard(c, p));
                    // Up to the five entries at the front of recent, each shown as a win, loss or
                    // tie marker.
                    Hero(P.career.recent(), p.recent.Count == 0 ? P.common.r0() : string.Join(P.career.sep(), p.recent.Take(5).Select(r => r.won ? P.player.w() : r.lost ? P.player.l() : P.career.tied()).ToArray()), c => RecentCard(c, p));
                    // The best-match row opens the same record card as the record row.
                    Hero(P.career.best(), p.bests.goals > 0 ? Count(p.bests.goals, P.weapon.goal(), null) + P.career.one_match() : P.common.r0(), c => RecordCard(c, p));
                }
            }
            // Cloud careers also summarise matches held only in the local profile, adding up the
            // matches of every offline record.
            if (cloud)
            {
                var local = exp.Career.Profile;
                int offline = OfflineRecords(local).Sum(r => r.matches);
                Hero(P.career.offline(), offline == 0 ? P.common.r0() : Count(offline, P.career.match(), P.career.matches()), c => OfflineCard(c, local));
            }
            Hero(P.career.levels(), P.career.level() + level, c => LevelsCard(c, p, cloud));
            // A load error takes precedence over a save error, and either one adds a row with no
            // card and no action.
            string error = exp.Career.Error ?? exp.Career.SaveError;
            if (error != null) { careerCards.Add(null); Add(P.common.career_error(), error, null, P.copy.empty(), false); }
        }

        async System.Threading.Tasks.Task RefreshCareerPage()
        {
            // After each await the menu may have closed, changed page or lost the account.
            // Clearing careerRefreshed before bailing lets the next build try again.
            await PlayFabCareer.Instance.RefreshAsync();
            // The revision is read after the first await and compared after the second, so a
            // sign-in change during the load discards the result instead of showing it.
            int revision = PlayFabAccount.Instance.Revision;
            if (world == null || Page != MenuPage.Career ||
                !PlayFabAccount.Instance.SignedIn || PlayFabCareer.Instance.Loading ||
                PlayFabCareer.Instance.Notice.StartsWith(P.account.session_expired()))
            { careerRefreshed = false; return; }
            await world.GetComponent<MatchExperience>().LoadCareerAsync();
            if (world == null || Page != MenuPage.Career || careerRefreshRevision != revision)
            { careerRefreshed = false; return; }
            BuildPage();
        }

        /// <summary>
        /// The number is formatted, then a separator and a word follow. With n of 1 it uses one;
        /// otherwise it uses many, or one followed by P.common.s() when many is null.
        /// </summary>
        static string Count(int n, string one, string many = null) => n.ToString(P.format.n0()) + P.career.sep() + (n == 1 ? one : many ?? one + P.common.s());

        /// <summary>
        /// A zero or negative whole gives the P.common.r0() text instead of dividing. For example,
        /// part 2 and whole 3 give 66.67, which rounds to 67.
        /// </summary>
        static string Percent(int part, int whole) => whole <= 0 ? P.common.r0() : Mathf.RoundToInt(100f * part / whole) + P.symbol.pct();

        /// <summary>
        /// Total 7 over 2 matches with the default format gives "3.5" followed by the per suffix;
        /// zero matches gives the P.common.r0() text.
        /// </summary>
        static string PerGame(float total, int matches, string format = "0.0") => matches <= 0 ? P.common.r0() : (total / matches).ToString(format) + P.career.per();

        void ShowCareerCard(int index)
        {
            // Selecting the card that is already open keeps it; the surface check makes a
            // destroyed panel count as not open.
            if (index == careerCardShown && leaderboardSurface)
                return;
            // Only one card panel exists at a time, so the previous one is destroyed before
            // building.
            if (leaderboardSurface) { Destroy(leaderboardSurface); leaderboardSurface = null; }
            careerScroll = null;
            careerCardShown = index;
            // careerCardShown is updated before this check, so an empty or out-of-range index
            // leaves nothing open and is still remembered as shown.
            if (index < 0 || index >= careerCards.Count || careerCards[index] == null) return;
            var cardSecondary = Rect(P.career.id(), panel, 884f, 84f, 628f, 716f);
            MenuArt.Panel(cardSecondary, MenuArt.Surface, false).raycastTarget = false;
            MenuArt.Frame(cardSecondary, .22f);
            leaderboardSurface = cardSecondary.gameObject;
            var region = Rect(P.career.viewport_id(), cardSecondary, 0f, 0f, 628f, 716f);
            // RectMask2D clips the content to the viewport so scrolled rows do not draw outside
            // the card.
            region.gameObject.AddComponent<RectMask2D>();
            MenuArt.Panel(region, Color.clear, false);
            var c = Rect(P.career.content_id(), region, 0f, 0f, 628f, 716f);
            // The builder lays out its labels as children of the content rect; their placement
            // decides the card's height below.
            careerCards[index](c);
            float extent = 0;
            // Children sit at negative anchored y going downward, so each bottom edge is -y plus
            // its height. A child at y -500 that is 100 tall reaches 600.
            foreach (RectTransform child in c) extent = Mathf.Max(extent, -child.anchoredPosition.y + child.sizeDelta.y);
            // Adds 30 of bottom padding and keeps at least 200. For example, an extent of 870
            // gives 900, which is shown at 716 and scrolls.
            float height = Mathf.Max(200f, extent + 30f);
            float displayed = Mathf.Min(height, 716f); bool scrolls = height > displayed;
            cardSecondary.sizeDelta = new Vector2(628f, displayed);
            // When scrolling, 44 is taken off the bottom of the viewport to make room for the
            // scroll hint drawn near the panel's bottom edge.
            region.sizeDelta = new Vector2(628f, displayed - (scrolls ? 44 : 0));
            c.sizeDelta = new Vector2(628f, height);
            careerScroll = region.gameObject.AddComponent<ScrollRect>();
            careerScroll.content = c; careerScroll.viewport = region; careerScroll.horizontal = false;
            // Inertia is off and movement is clamped, so the content stops exactly at its ends and
            // never springs past them.
            careerScroll.vertical = scrolls; careerScroll.inertia = false;
            careerScroll.movementType = ScrollRect.MovementType.Clamped; careerScroll.scrollSensitivity = 48f;
            // Cards that fit need no hint, track or scrollbar.
            if (!scrolls) return;
            Label(cardSecondary, P.career.scroll(), 36f, displayed - 34f, 556f, 24f, 14, Muted).raycastTarget = false;
            var track = Rect(P.career.track_id(), cardSecondary, 614f, 18f, 4f, region.sizeDelta.y - 36f);
            MenuArt.Panel(track, MenuArt.Line, false);
            var handle = MenuArt.Panel(Rect(P.career.handle_id(), track, 0f, 0f, 4f, ChipHeight), Teal, false);
            Stretch(handle.rectTransform);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            // BottomToTop matches verticalNormalizedPosition, where 1 is the top of the content.
            bar.direction = Scrollbar.Direction.BottomToTop;
            // Without navigation, gamepad or keyboard focus movement cannot land on the scrollbar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            careerScroll.verticalScrollbar = bar;
            careerScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Each card opens scrolled to its top.
            careerScroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>A shoulder stick or page key scrolls the open card at a steady cadence.</summary>
        void UpdateCareerScroll()
        {
            // Does nothing unless the career page has an open card that scrolls vertically.
            if (Page != MenuPage.Career || careerScroll == null || !careerScroll.vertical) return;
            float move = Gamepad.current?.rightStick.y.ReadValue() ?? 0f;
            // The page keys override the stick, and page down wins when both keys are held.
            if (Keyboard.current?.pageUpKey.isPressed ?? false) move = 1f;
            if (Keyboard.current?.pageDownKey.isPressed ?? false) move = -1f;
            // Distance is the hidden height in pixels, used to turn a pixel speed into normalized
            // position.
            float distance = careerScroll.content.rect.height - careerScroll.viewport.rect.height;
            // Input within 0.15 is treated as stick drift. Full input moves 360 pixels per
            // unscaled second, so with 720 hidden pixels, half a second moves the position by
            // 0.25.
            if (Mathf.Abs(move) > .15f && distance > 0f)
                careerScroll.verticalNormalizedPosition = Mathf.Clamp01(careerScroll.verticalNormalizedPosition + move * Time.unscaledDeltaTime * 360f / distance);
        }

        /// <summary>Every card shares this topic header, so add new statistics beneath it.</summary>
        float CardHead(RectTransform c, string label, string headline, string line)
        {
            // The card's content rect starts with a topic label, a large best-fit headline, and an
            // optional wrapping subline below them.
            Label(c, label.ToUpperInvariant(), 36f, 30f, 556f, 24f, 15, Teal, true);
            var count = Label(c, headline, 34f, 58f, 560f, 64f, 46, Paper, true);
            count.resizeTextForBestFit = true; count.resizeTextMinSize = 28; count.resizeTextMaxSize = 46;
            // With no subline, the next block always starts at 132.
            if (string.IsNullOrEmpty(line)) return 132f;
            var sub = Label(c, line, 36f, 124f, 556f, 50f, 20, Muted);
            // Overflow lets preferredHeight report the full wrapped height, which then resizes the
            // label. The next y is 124 plus that height, at least 28, plus CollectionGap.
            sub.verticalOverflow = VerticalWrapMode.Overflow;
            float height = Mathf.Max(28f, sub.preferredHeight);
            sub.rectTransform.sizeDelta = new Vector2(556f, height);
            return 124f + height + CollectionGap;
        }

        /// <summary>
        /// Draws a one-pixel divider across the 556-wide text column at the given y, ignoring
        /// raycasts.
        /// </summary>
        void CardRule(RectTransform c, float y) { var l = Rect(P.career.rule_id(), c, 36f, y, 556f, 1f).gameObject.AddComponent<Image>(); l.color = MenuArt.Line; l.raycastTarget = false; }

        /// <summary>Labelled values in rows of three under a rule.</summary>
        float Tiles(RectTransform c, float y, params (string value, string label, string note)[] tiles)
        {
            // The grid begins 18 below a rule.
            CardRule(c, y);
            y += 18f;
            for (int i = 0; i < tiles.Length; i++)
            {
                // Tile i goes in column i % 3 and row i / 3, with columns 190 apart starting at 36
                // and rows 96 tall; the fifth tile (i = 4) lands at x 226 in the second row.
                float x = 36 + i % 3 * 190, ty = y + i / 3 * 96;
                var value = Label(c, tiles[i].value, x, ty, 178f, 38f, 30, Paper, true);
                value.resizeTextForBestFit = true; value.resizeTextMinSize = 18; value.resizeTextMaxSize = 30;
                Label(c, tiles[i].label, x, ty + 38f, 178f, 24f, 18, Muted);
                if (!string.IsNullOrEmpty(tiles[i].note)) Label(c, tiles[i].note, x, ty + 62f, 178f, 22f, 15, Teal);
            }
            // (n + 2) / 3 rounds the row count up, so 4 tiles take two rows and return y + 192,
            // while 0 tiles add nothing beyond the rule.
            return y + (tiles.Length + 2) / 3 * 96;
        }

        /// <summary>A divided list of names with their figures and an optional note beside each.</summary>
        float Lines(RectTransform c, float y, string heading, IEnumerable<(string name, string value, string note)> lines)
        {
            // The sequence is read once into a list because it is both counted and iterated.
            var lines2 = lines.ToList();
            // An empty list draws nothing, not even a rule, and leaves y unchanged.
            if (lines2.Count == 0) return y;
            CardRule(c, y);
            y += 14f;
            if (!string.IsNullOrEmpty(heading))
            {
                Label(c, heading.ToUpperInvariant(), 36f, y, 556f, 22f, 15, Teal, true);
                y += 30f;
            }
            // When any line has a note, the rows narrow to 496 so notes fit in their column from
            // 504 to 592. The name takes the space left of the right-aligned value, which ends at
            // width.
            float width = lines2.Any(x => !string.IsNullOrEmpty(x.note)) ? 496 : 592;
            foreach (var (name, value, note) in lines2)
            {
                var l = Label(c, name, 36f, y, width - 36f - 158f, 32f, 20, Paper);
                l.resizeTextForBestFit = true; l.resizeTextMinSize = 15; l.resizeTextMaxSize = 20;
                var v = Label(c, value, width - 150f, y, 150f, 32f, 20, Paper, true, TextAnchor.UpperRight);
                v.resizeTextForBestFit = true; v.resizeTextMinSize = 15; v.resizeTextMaxSize = 20;
                if (!string.IsNullOrEmpty(note)) Label(c, note, 504f, y + 2f, 88f, 30f, 17, Muted, false, TextAnchor.UpperRight);
                // Each line advances 33, and 6 is added after the last one.
                y += 33f;
            }
            return y + 6f;
        }

        /// <summary>Humane session time: what the player has put into the game and which kind of time it was.</summary>
        void TimeCard(RectTransform c, PlayTimeBlob time)
        {
            var seconds = time.Total;
            // The subline shows a shared-sync message, or the time hint with a this-device note
            // when the account is not signed in.
            float y = CardHead(c, P.career.time(), PlayTimeRecord.Hours(seconds),
                PlayTimeSync.Shared ? P.career.shared_sync() : P.career.time_hint() + (PlayFabAccount.Instance.SignedIn ? P.copy.empty() : P.career.this_device()));
            // Time kinds with under 30 seconds are left out, and the rest are sorted longest
            // first.
            var modes = PlayTimeRecord.All.Select(a => (a, seconds: time.Get(a))).Where(x => x.seconds >= 30f).OrderByDescending(x => x.seconds).ToList();
            if (modes.Count == 0)
                Label(c, P.career.time_empty(), 36f, y + 10f, 556f, SkinRowHeight, 19, Muted);
            else
                Lines(c, y, P.career.time_used(), modes.Select(x =>
                    (PlayTimeRecord.Name(x.a), PlayTimeRecord.Hours(x.seconds), Percent((int)x.seconds, (int)seconds))));
        }

        /// <summary>Reads a career key back to a mode name, adding the team size where it matters.</summary>
        static string ModeName(string key)
        {
            // The key is read as colon-separated parts: the second is the mode and the third is
            // the team size, defaulting to P.career.three().
            var parts = key.Split(':');
            string mode = parts.Length > 1 ? parts[1] : P.copy.empty();
            string size = parts.Length > 2 ? parts[2] : P.career.three();
            // A key with no mode part names solo play.
            if (mode == P.copy.empty()) return P.career.solo_plural();
            string name = MatchModes.Name(mode);
            // For the listed team modes, the size is appended on both sides of the versus suffix;
            // other modes show only their name.
            return mode == P.player.ranked() || mode == P.career.team() || mode == P.career.casual() || mode == P.name.previous_year() || mode == P.career.custom()
                ? name + P.career.sep() + size + P.career.versus_suffix() + size : name;
        }

        /// <summary>
        /// Wins and losses only; draws and other results do not appear.
        /// </summary>
        static string WinLoss(CareerRecord r) => r.wins + P.player.dash() + r.losses;

        /// <summary>Every mode and solo length touched, most-played first.</summary>
        void RecordCard(RectTransform c, CareerProfile p)
        {
            // With no matches, the card shows only a placeholder heading.
            if (p.matches == 0) { CardHead(c, P.career.record(), P.career.no_results(), P.career.complete_first()); return; }
            // The win rate is taken over p.Decided, and legacy matches are mentioned only when
            // there are some.
            float y = CardHead(c, P.career.record(), p.wins + P.player.dash() + p.losses,
                Percent(p.wins, p.Decided) + P.career.won() + Count(p.matches, P.career.match(), P.career.matches()) + P.career.tracked() + (p.legacyMatches > 0 ? P.career.including() + p.legacyMatches + P.career.older_ones() : P.copy.empty()));
            y = Tiles(c, y, (p.mvps.ToString(P.format.n0()), P.career.mvps(), null),
                (p.forfeitWins.ToString(P.format.n0()), P.career.forfeit_wins(), null),
                (p.forfeitLosses.ToString(P.format.n0()), P.career.forfeit_losses(), null),
                (p.overtimeWins + P.player.dash() + p.overtimeLosses, P.career.overtime_sets(), null));
            // The mode records, most-played first, each with a win rate over its wins plus losses.
            var modes = p.records.Where(r => r.key.StartsWith(P.career.mode_prefix()))
                .OrderByDescending(r => r.matches).Select(r => (ModeName(r.key), WinLoss(r), Percent(r.wins, r.wins + r.losses)));
            y = Lines(c, y, P.career.by_mode(), modes);
            // Streaks skip the record whose key is the bare mode prefix, and a negative current
            // streak is shown as 0.
            var streaks = p.records.Where(r => r.key.StartsWith(P.career.mode_prefix()) && r.key != P.career.mode_prefix())
                .OrderByDescending(r => r.matches).Select(r => (ModeName(r.key), Math.Max(0, r.streak) + P.rank.division_steps(), P.career.bestof() + r.bestStreak));
            y = Lines(c, y, P.common.streaks(), streaks);
            var arenas = p.records.Where(r => r.key.StartsWith(P.career.arena_prefix()))
                .OrderByDescending(r => r.matches).Select(r => (ArenaFields.Name(ArenaFields.Clamp(int.TryParse(r.key.Substring(6), out int f) ? f : 0)), WinLoss(r), Percent(r.wins, r.wins + r.losses)));
            Lines(c, y, P.career.arenas(), arenas);
        }

        /// <summary>Goals, shots and the ways the player scores.</summary>
        void ScoringCard(RectTransform c, CareerProfile p)
        {
            var t = p.totals; var m = p.matches;
            // The finishing rate and per-game figure are shown only when shots exist; otherwise a
            // fixed line is used.
            float y = CardHead(c, P.weapon.scoring(), Count(t.goals, P.weapon.goal(), null),
                t.shots > 0 ? Percent(t.goals, t.shots) + P.weapon.finishing() + PerGame(t.goals, m, P.format.n1()) : P.career.named_in_career());
            // Nine tiles fill three rows; the returned y is unused because nothing follows them.
            Tiles(c, y, (t.shots.ToString(P.format.n0()), P.weapon.shots(), PerGame(t.shots, m, P.format.n1())),
                (t.shotsOnTarget.ToString(P.format.n0()), P.career.on_target(), Percent(t.shotsOnTarget, t.shots) + P.career.accurate()),
                (Percent(t.goals, t.shots), P.career.finishing(), null),
                (t.assists.ToString(P.format.n0()), P.career.assists(), PerGame(t.assists, m, P.format.n1())),
                (t.aerialGoals.ToString(P.format.n0()), P.career.aerial(), P.career.by_air()),
                (t.longGoals.ToString(P.format.n0()), P.career.long_range(), P.career.from_a_strike()),
                (t.carriedGoals.ToString(P.format.n0()), P.career.carried(), null),
                (p.hatTricks.ToString(P.format.n0()), P.career.hat_tricks(), P.career.three_in_a_game()),
                (t.points.ToString(P.format.n0()), P.career.points(), PerGame(t.points, m, P.format.n0())));
        }

        /// <summary>Saves and the other ways the player stops attacks.</summary>
        void DefenseCard(RectTransform c, CareerProfile p)
        {
            var t = p.totals; var m = p.matches;
            float y = CardHead(c, P.copy.defense(), Count(t.saves, P.copy.stops(), null),
                PerGame(t.saves, m, P.format.n1()) + (t.epicSaves > 0 ? P.symbol.sep() + Count(t.epicSaves, P.career.epic(), null) : P.copy.empty()));
            // Six tiles make two full rows.
            Tiles(c, y, (t.epicSaves.ToString(P.format.n0()), P.career.epic_stops(), P.career.dived()),
                (t.steals.ToString(P.format.n0()), P.career.taken_off(), PerGame(t.steals, m, P.format.n1())),
                (t.clears.ToString(P.format.n0()), P.career.cleared(), PerGame(t.clears, m, P.format.n1())),
                (t.deflections.ToString(P.format.n0()), P.career.deflected(), null),
                (t.knockdowns.ToString(P.format.n0()), P.career.knocked_down(), null),
                (t.strikeBreaks.ToString(P.format.n0()), P.career.strike_broken(), P.career.recovered()));
        }

        /// <summary>Strike and dash timing, catches and movement.</summary>
        void MechanicsCard(RectTransform c, CareerProfile p)
        {
            var t = p.totals; var m = p.matches;
            // The headline shows strike accuracy when strikes exist; otherwise it shows the catch
            // count, matching the mechanics summary row.
            float y = CardHead(c, P.career.mechanics(), t.strikes > 0 ? Percent(t.strikeHits, t.strikes) + P.career.strike_accuracy() : Count(t.catches, P.copy.catch_word(), P.copy.catches()),
                t.strikeHits.ToString(P.format.n0()) + P.career.timing_sep() + Count(t.strikes, P.career.direct_strikes(), null) + P.symbol.sep() + t.dashHits.ToString(P.format.n0()) + P.career.timing_sep() + Count(t.dashes, P.career.dash(), P.career.dashes()) + P.career.kicks_landed());
            Tiles(c, y, (t.catches.ToString(P.format.n0()), P.career.catches2(), PerGame(t.catches, m, P.format.n1())),
                (t.emberJumps.ToString(P.format.n0()), P.career.jumps(), PerGame(t.emberJumps, m, P.format.n1())),
                (t.touches.ToString(P.format.n0()), P.career.touches(), PerGame(t.touches, m, P.career.game())),
                (PlayTimeRecord.Hours(t.airSeconds), P.career.in_the_air(), PerGame(t.airSeconds, m, P.career.game()).Replace(P.career.per(), P.career.average())),
                ((t.distance / 1000f).ToString(P.format.n1()) + P.career.km(), P.career.ground_covered(), PerGame(t.distance, m, P.format.n0()).Replace(P.career.per(), P.career.each())),
                (t.topSpeed > 0 ? t.topSpeed.ToString(P.format.n1()) + P.career.m_s() : P.common.r0(), P.career.top_speed(), null));
        }

        /// <summary>Games in order with their scorelines, goals and progress rewards.</summary>
        void RecentCard(RectTransform c, CareerProfile p)
        {
            if (p.recent.Count == 0) { CardHead(c, P.career.recent(), P.career.no_results(), P.career.one_match_here()); return; }
            // Tied matches count as neither won nor lost, so the headline totals can be below the
            // number of matches listed.
            int won = p.recent.Count(r => r.won), lost = p.recent.Count(r => r.lost);
            float y = CardHead(c, P.career.recent(), won + P.player.dash() + lost, P.career.progress_of() + Count(p.recent.Count, P.career.match(), P.career.matches()) + P.career.here_most_recent());
            // Each line starts with a win or loss marker, then the score, opponent score and mode.
            // Only one suffix is added, checked in order: forfeit win, forfeit loss, overtime. The
            // MVP suffix appears only when teamSize is above 1, and the XP note only when xp is
            // positive.
            Lines(c, y, null, p.recent.Select(r => ((r.won ? P.player.win() : r.lost ? P.player.loss() : P.copy.empty()) + r.score + P.player.dash() + r.against + P.symbol.sep() + ModeName(CareerProfile.ModeKey(r.mode, r.teamSize)) + (r.forfeitWin ? P.career.opponent_forfeited() : r.forfeitLoss ? P.career.forfeited_the_match() : r.overtime ? P.career.after_overtime() : P.copy.empty()) + (r.mvp && r.teamSize > 1 ? P.career.mvp_suffix() : P.copy.empty()), Count(r.goals, P.weapon.goal(), null), r.xp > 0 ? P.career.plus() + r.xp.ToString(P.format.n0()) + P.career.xp_suffix() : P.copy.empty())));
        }
    }
}
