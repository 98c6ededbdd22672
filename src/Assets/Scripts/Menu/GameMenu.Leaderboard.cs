/*
 * Builds the ranked and profile pages of the game menu: the leaderboard with its queue switcher
 * and champion card, the paged rating history, the sovereign grimoire with each sovereign's reign
 * list, and the profile, daily court and court goal rows, plus opening a match replay. Leaderboard
 * and history data come from async void loaders. Before awaiting, they record the account
 * revision, the queue mode and, for history, the paging cursor, then drop or re-request results
 * when any of these change. The Build* page methods read the cached replies and shared fields such
 * as leaderboardMode and the page indexes. They drop a cache whose recorded revision no longer
 * matches PlayFabAccount.Instance.Revision. One leaderboardSurface object holds the side card,
 * which is either the champion preview or the crown preview.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        /// <summary>
        /// Fetches standings for the current leaderboardMode and stores them only if the menu is
        /// still showing the leaderboard for the same account revision and mode. A queue switch
        /// made while a request is running is not lost: the switch's own call returns at the guard,
        /// and the finally block sees the changed mode and starts a new load.
        /// </summary>
        private async void LoadLeaderboard()
        {
            // Only one request runs at a time; repeated calls during a load return here.
            if (loadingLeaderboard) return;
            loadingLeaderboard = true;
            leaderboardError = null;
            // With no cached board, Build runs before the await so the page is built while the
            // request is outstanding.
            if (leaderboard == null) Build();
            // Revision and mode are captured before the await and compared afterwards, because
            // either can change while the request is in flight.
            var revision = PlayFabAccount.Instance.Revision;
            var mode = leaderboardMode;
            try
            {
                var reply = await RankedMatch.Leaderboard(mode);
                // A reply is discarded if the menu object was destroyed (Unity's null check on
                // this), the menu closed, the page changed, the account revision moved or the
                // queue was switched.
                if (this == null || !IsOpen || Page != MenuPage.Leaderboard || PlayFabAccount.Instance.Revision != revision || leaderboardMode != mode) return;
                leaderboard = reply;
                leaderboardRevision = revision;
                leaderboardError = null;
            }
            catch (Exception error)
            {
                // Any failure, including a stale request, sets the offline message that
                // BuildLeaderboardPage shows as the subtitle.
                leaderboardError = Strings.OfflineLeaderboard;
                Debug.LogWarning("[Ranked] Leaderboard request failed: " + error.Message);
            }
            finally
            {
                loadingLeaderboard = false;
                // Rebuilds or reloads only if the user is still on this page under the same
                // account revision.
                if (this != null && IsOpen && Page == MenuPage.Leaderboard && PlayFabAccount.Instance.Revision == revision)
                {
                    // The mode changed during the request, so the result belonged to the old
                    // queue. Load again for the new one.
                    if (leaderboardMode != mode) LoadLeaderboard();
                    else Build();
                }
            }
        }

        /// <summary>
        /// Adds a standings row whose value is the rating formatted once with Strings.Culture. The
        /// row's value delegate returns that fixed text.
        /// </summary>
        private void Standing(string title, string description, int mmr)
        {
            var shown = mmr.ToString(Strings.Culture);
            AddRow(new Row
            {
                title = title,
                description = description,
                value = () => shown,
            });
        }

        /// <summary>
        /// Fills the leaderboard page from the cached reply. Title and subtitle are returned
        /// through the ref parameters. Any queue other than casual is treated as a simulation,
        /// which changes the subtitle, hides the champion card and hides the grimoire row.
        /// </summary>
        private void BuildLeaderboardPage(ref string title, ref string sub)
        {
            title = Strings.Leaderboard;
            // A board fetched under an older account revision is dropped, so the page shows the
            // loading state instead of another account's data.
            if (leaderboardRevision != PlayFabAccount.Instance.Revision) leaderboard = null;
            var simulation = leaderboardMode != Strings.CasualQueue;
            // Subtitle precedence: error text, then the loading text while no board exists, then
            // the simulation or last-match caption.
            sub = leaderboardError ?? (leaderboard == null ? Strings.GettingStandings
                : simulation ? leaderboardMode + Strings.StandingsFromSimulation
                : Strings.StandingsFromLastMatch);
            Choice(Strings.StandingsType, simulation ? Strings.CurrentStandings : Strings.AllStandings,
                () => Strings.Via + leaderboardMode + Strings.BracketResults,
                _ =>
                {
                    string[] modes = { Strings.CasualQueue, Strings.CompetitiveQueue, Strings.CompetitiveQueueV2 };
                    // Cycles through the three queues. A negative step adds length-1, which moves
                    // back one modulo 3. From index 1, forward gives (1+1)%3=2 and back gives
                    // (1+2)%3=0. If the current mode is not in the list, IndexOf returns -1, so
                    // forward lands on 0 and back on 1.
                    leaderboardMode = modes[(Array.IndexOf(modes, leaderboardMode) + (_ < 0 ? modes.Length - 1 : 1)) % modes.Length];
                    // Clearing the board and resetting to page 0 makes the page show the loading
                    // state for the new queue until LoadLeaderboard returns.
                    leaderboard = null;
                    leaderboardPage = 0;
                    LoadLeaderboard();
                });
            if (leaderboard != null)
            {
                var you = leaderboard.you;
                // Placement games required: the player's own value if positive, else the board's
                // value if positive, else 5.
                var placement = you != null && you.placement > 0 ? you.placement
                    : leaderboard.placement > 0 ? leaderboard.placement : 5;
                // A player who has not finished placement gets a remaining-games row instead of a
                // standing. With placement 5 and 2 games played, the label gets 3. With no player
                // record, it gets the full 5.
                if (you == null || you.games < placement)
                    Add(RankedChange.RemainingLabel(placement - (you?.games ?? 0)), Strings.WinsCountTowardStanding, null, Strings.Empty);
                else Standing(you.rank > 0 ? Strings.MedalRank + you.rank.ToString() : Strings.UnrankedStanding,
                    you.wins + (you.wins == 1 ? Strings.Win : Strings.Wins) + you.losses + (you.losses == 1 ? Strings.Loss : Strings.Losses), you.mmr);
                // The player's own entry is kept in the list only once they have played at least
                // the placement count. Other players' entries are always kept.
                var ranked = leaderboard.top.Where(entry => !entry.you || you != null && you.games >= placement).ToArray();
                const int used = 5;
                // Five entries per page, rounded up, with at least one page even when empty. For
                // example, 12 entries give (12+4)/5 = 3 pages, and 0 entries give 1.
                int pages = Mathf.Max(1, (ranked.Length + used - 1) / used);
                // Clamped because the list can shrink between builds, for example after a queue
                // switch or a new reply.
                leaderboardPage = Mathf.Clamp(leaderboardPage, 0, pages - 1);
                foreach (var entry in ranked.Skip(leaderboardPage * used).Take(used))
                    Standing(entry.rank.ToString() + Strings.Dot + entry.name + (entry.you ? Strings.YouMark : Strings.Empty) + (entry.rank == 1 && !simulation ? Strings.Champion : Strings.Empty),
                        entry.rank == 1 && !simulation ? Strings.CurrentSov : Strings.Empty, entry.mmr);
                // In simulation queues this passes null, which removes any existing card and adds
                // none.
                BuildChampionShowcase(simulation ? null : leaderboard.champion);
                if (ranked.Length == 0)
                    Add(simulation ? Strings.NobodyInSimulation + leaderboardMode + Strings.SimulationPeriod : Strings.NobodyOnTheBoardYet, Strings.PlayAnyRankedQueue, null, Strings.Empty);
                // The page selector wraps: adding pages before the modulo keeps a backward step
                // positive. A step of -1 on page 0 of 3 gives (0-1+3)%3 = 2.
                if (pages > 1) Choice(Strings.Page, Strings.Empty, () => leaderboardPage + 1 + Strings.Slash + pages, _ => leaderboardPage = (leaderboardPage + _ + pages) % pages);
                // A null sovereign list counts as zero kept sovereigns.
                var keep = leaderboard.sovereigns?.Length ?? 0;
                if (!simulation) Add(Strings.Grimoire, keep == 1 ? Strings.OneSovereignKept : keep == 0 ? Strings.NoSovereignsKept : keep + Strings.SovereignsKept,
                    () =>
                    {
                        // The grimoire always opens on its first page.
                        grimoirePage = 0;
                        Navigate(MenuPage.Grimoire);
                    });
            }
            Add(Strings.RatingHistory, Strings.ReadRecentChanges, OpenMmrHistory);
            // The retry row appears only after an error. It shows the loading label, and receives
            // the loading flag, while a retry is running.
            if (leaderboardError != null) Add(loadingLeaderboard ? Strings.Loading : Strings.TryAgain, Strings.Empty,
                LoadLeaderboard, Strings.Empty, loadingLeaderboard);
        }

        /// <summary>
        /// Resets the history cursor stack to a single 0, which stands for the newest page, and
        /// clears the old result. The page is navigated to before loading, because the loader's
        /// finally block rebuilds only when the MmrHistory page is current.
        /// </summary>
        private void OpenMmrHistory()
        {
            mmrHistoryCursors.Clear();
            mmrHistoryCursors.Add(0);
            mmrHistory = null;
            Navigate(MenuPage.MmrHistory);
            LoadMmrHistory();
        }

        /// <summary>
        /// Loads one page of rating history for the current queue, using the cursor on top of
        /// mmrHistoryCursors. It follows the same guard and retry pattern as LoadLeaderboard. Here
        /// the result is kept only if neither the mode nor the top cursor changed during the
        /// request.
        /// </summary>
        private async void LoadMmrHistory()
        {
            if (loadingMmrHistory) return;
            loadingMmrHistory = true;
            mmrHistoryError = null;
            if (mmrHistory == null) Build();
            var revision = PlayFabAccount.Instance.Revision;
            var mode = leaderboardMode;
            // The last element of the cursor list is the page being viewed. Paging pushes or pops
            // this list.
            var cursor = mmrHistoryCursors[mmrHistoryCursors.Count - 1];
            try
            {
                var reply = await RankedMatch.History(mode, cursor, mmrHistoryGeneration);
                // Stores the reply tagged with the revision captured before the await.
                // BuildMmrHistory drops it if the account revision has moved since then.
                if (leaderboardMode == mode && mmrHistoryCursors[mmrHistoryCursors.Count - 1] == cursor)
                {
                    mmrHistory = reply;
                    mmrHistoryRevision = revision;
                }
            }
            catch (Exception error) { mmrHistoryError = Strings.OfflineHistory; Debug.LogWarning("[Ranked] History request failed: " + error.Message); }
            finally
            {
                loadingMmrHistory = false;
                if (this != null && IsOpen && Page == MenuPage.MmrHistory && PlayFabAccount.Instance.Revision == revision)
                {
                    // Reloads if the queue or the page cursor changed while the request was in
                    // flight.
                    if (leaderboardMode != mode || mmrHistoryCursors[mmrHistoryCursors.Count - 1] != cursor) LoadMmrHistory();
                    else Build();
                }
            }
        }

        /// <summary>
        /// Builds the rating history page from mmrHistory. The queue selector is shared with the
        /// leaderboard through leaderboardMode, so switching it here also changes the leaderboard's
        /// queue.
        /// </summary>
        private void BuildMmrHistory(ref string title, ref string sub)
        {
            title = Strings.RatingHistory;
            // History loaded under an older account revision is discarded.
            if (mmrHistoryRevision != PlayFabAccount.Instance.Revision) mmrHistory = null;
            sub = mmrHistoryError ?? (loadingMmrHistory ? Strings.GettingMatches : Strings.RecentRatedMatches);
            Choice(Strings.StandingsType, Strings.CurrentQueue, () => leaderboardMode,
                _ =>
                {
                    string[] modes = { Strings.CasualQueue, Strings.CompetitiveQueue, Strings.CompetitiveQueueV2 };
                    leaderboardMode = modes[(Array.IndexOf(modes, leaderboardMode) + (_ < 0 ? modes.Length - 1 : 1)) % modes.Length];
                    // Switching queue resets paging to the newest page before loading.
                    mmrHistoryCursors.Clear();
                    mmrHistoryCursors.Add(0);
                    LoadMmrHistory();
                });
            if (mmrHistory != null)
            {
                if (mmrHistory.entries.Length == 0) Add(Strings.NoRatedMatchesYet, Strings.FinishOneOfTheseQueues, null, Strings.Empty);
                foreach (var e in mmrHistory.entries)
                {
                    // Entry times are Unix milliseconds, shown in local time with the
                    // Strings.DateTime format.
                    var when = DateTimeOffset.FromUnixTimeMilliseconds(e.at).ToLocalTime().ToString(Strings.DateTime);
                    Status(when + Strings.Dash + (e.won ? Strings.Won : Strings.Lost), e.RatingLabel, Strings.PlacedFull + e.games.ToString() + Strings.End, null, Strings.Empty);
                }
                // More than one cursor means an older page is showing. Popping the top cursor
                // returns to the page before it.
                if (mmrHistoryCursors.Count > 1)
                    Add(Strings.NewestRatedMatches, Strings.Empty, () =>
                    {
                        mmrHistoryCursors.RemoveAt(mmrHistoryCursors.Count - 1);
                        LoadMmrHistory();
                    });
                // A positive nextVersion means older entries exist. Pushing it as the new top
                // cursor loads that page.
                if (mmrHistory.nextVersion > 0)
                    Add(Strings.OlderRatedMatches, Strings.Empty, () =>
                    {
                        mmrHistoryCursors.Add(mmrHistory.nextVersion);
                        LoadMmrHistory();
                    });
            }
            // Offers a retry after an error, or when nothing is loaded and no request is running.
            if (mmrHistoryError != null || (!loadingMmrHistory && mmrHistory == null)) Add(Strings.TryAgain, Strings.Empty, LoadMmrHistory);
        }

        /// <summary>
        /// Sorts sovereigns by one of two orders. Longest-first uses longest reign, then earliest
        /// first crowning. Otherwise the order is earliest first crowning, then succession. Both
        /// break remaining ties by name with ordinal comparison, so the order does not depend on
        /// culture. A null array gives an empty result.
        /// </summary>
        public static RankedSovereign[] SortSovereigns(RankedSovereign[] entries, bool longest) =>
            longest ? (entries ?? Array.Empty<RankedSovereign>()).OrderByDescending(s => s.reignMilliseconds)
                .ThenBy(s => s.first).ThenBy(s => s.name, StringComparer.Ordinal).ToArray()
                : (entries ?? Array.Empty<RankedSovereign>()).OrderBy(s => s.first)
                .ThenBy(s => s.succession).ThenBy(s => s.name, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Lists every sovereign kept in the cached leaderboard, four per page, in the chosen
        /// order. With no cached board it redirects to the leaderboard instead of building rows.
        /// </summary>
        private void BuildGrimoirePage(ref string title, ref string sub)
        {
            title = Strings.Grimoire;
            sub = Strings.AllReignsRetained;
            if (leaderboard == null) { OpenLeaderboard(); return; }
            var all = SortSovereigns(leaderboard.sovereigns, grimoireLongest);
            Choice(Strings.OrderedBy, Strings.LatestFirst,
                () => grimoireLongest ? Strings.LongestFirst : Strings.LatestFirst,
                _ => grimoireLongest = !grimoireLongest);
            // Four per page, rounded up, with a minimum of one. For example, 9 sovereigns give
            // (9+3)/4 = 3 pages.
            int pages = Mathf.Max(1, (all.Length + 4 - 1) / 4);
            grimoirePage = Mathf.Clamp(grimoirePage, 0, pages - 1);
            if (all.Length == 0) Add(Strings.NoSovereignsYet, Strings.FirstWinnerAppearsHere, null, Strings.Empty);
            // The row number i+1 is the position in the full sorted list, not within the page. The
            // second page starts at 5.
            for (int i = grimoirePage * 4; i < Mathf.Min(all.Length, (grimoirePage + 1) * 4); i++)
            {
                var s = all[i];
                AddRow(new Row
                {
                    title = (i + 1) + Strings.Dot + s.name + (s.you ? Strings.YouMark : Strings.Empty) + (s.reigning ? Strings.Reigning : Strings.Empty),
                    description = Strings.FirstCrowned + ReignDate(s.first) + Strings.Dash + s.reigns + (s.reigns == 1 ? Strings.Reign : Strings.Reigns) + Strings.HistoryIncompleteIfNeeded,
                    value = () => Strings.Open,
                    action = () => OpenGrimoireEntry(s)
                });
            }
            // Wrapping page selector. The step is added to pages before the modulo so a backward
            // step from page 0 goes to the last page.
            if (pages > 1) Choice(Strings.Page, Strings.Empty, () => grimoirePage + 1 + Strings.Slash + pages, _ => grimoirePage = (grimoirePage + _ + pages) % pages);
            BuildGrimoireCard();
        }

        /// <summary>
        /// Formats a Unix-millisecond time as a local date. Negative values are clamped to the Unix
        /// epoch.
        /// </summary>
        private static string ReignDate(long at) =>
            DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0L, at)).ToLocalTime().ToString(Strings.DateOnly);

        /// <summary>
        /// Shows one sovereign's reigns, newest first, five per page. A null selection gives the
        /// not-found subtitle and an empty list.
        /// </summary>
        private void BuildGrimoireEntry(ref string title, ref string sub)
        {
            var sovereign = grimoireSelected;
            title = sovereign?.name ?? Strings.UnknownSovereign;
            sub = sovereign == null ? Strings.ReignNotFound
                : ReignLength(sovereign.reignMilliseconds) + Strings.HeldFor + sovereign.reigns + (sovereign.reigns == 1 ? Strings.ReignHeld : Strings.ReignsHeld) + (sovereign.reigning ? Strings.UnbrokenReign : Strings.ReignEnded);
            // Reigns are ordered by start time, descending, so the current reign comes first.
            var all = (sovereign?.history ?? Array.Empty<RankedReign>()).OrderByDescending(r => r.from).ToArray();
            int pages = Mathf.Max(1, (all.Length + 5 - 1) / 5);
            grimoireReignPage = Mathf.Clamp(grimoireReignPage, 0, pages - 1);
            for (int i = grimoireReignPage * 5; i < Mathf.Min(all.Length, (grimoireReignPage + 1) * 5); i++)
            {
                var r = all[i];
                AddRow(new Row
                {
                    title = ReignDate(r.from) + (r.ongoing ? Strings.CurrentReign : Strings.Empty),
                    description = Strings.CrownedPrevious + DateTimeOffset.FromUnixTimeMilliseconds(r.from).ToLocalTime().ToString(Strings.ReignDateTime) + (r.ongoing ? Strings.UntilNow : Strings.Until + DateTimeOffset.FromUnixTimeMilliseconds(r.to).ToLocalTime().ToString(Strings.ReignDateTime) + Strings.Period),
                    value = () => Strings.Dash
                });
            }
            if (all.Length == 0) Add(Strings.NoCompleteHistoryYet, Strings.CrownHasntChanged, null, Strings.Empty);
            // Wrapping page selector, as on the grimoire list, with pages added before the modulo.
            if (pages > 1) Choice(Strings.Page, Strings.Previous, () => grimoireReignPage + 1 + Strings.Slash + pages,
                _ => grimoireReignPage = (grimoireReignPage + _ + pages) % pages);
            // The missing-reigns note is added only when some history exists but the sovereign's
            // history is marked incomplete.
            if (sovereign != null && all.Length != 0 && !sovereign.historyComplete) sub += Strings.SomePastReignsMissing;
            BuildGrimoireCard();
        }

        /// <summary>
        /// Formats a duration at its largest whole unit. 90,061,000 ms is just over one day, so it
        /// gives "1", the day text, "1" and the hour suffix. 5,400,000 ms gives "1", the hour text,
        /// "30" and the minute text. Anything under 60,000 ms, including negatives clamped to zero,
        /// gives the under-a-minute text.
        /// </summary>
        public static string ReignLength(long milliseconds)
        {
            var value = TimeSpan.FromMilliseconds(Math.Max(0L, milliseconds));
            if (value.TotalDays >= 1) return (long)value.TotalDays + Strings.DayShort + value.Hours + Strings.HourSuffix;
            if (value.TotalHours >= 1) return (int)value.TotalHours + Strings.HourShort + value.Minutes + Strings.MinuteShort;
            return value.TotalMinutes >= 1 ? (int)value.TotalMinutes + Strings.MinuteShort : Strings.UnderMinute;
        }

        /// <summary>
        /// Shows the crown reward on a side card, if the bundled entitlements contain it. The card
        /// is stored in leaderboardSurface at the same rectangle the champion card uses.
        /// </summary>
        private void BuildGrimoireCard()
        {
            var reward = SpecialEntitlements.Bundled().FirstOrDefault(i => i.id == Strings.SovereignCrown);
            if (reward == null) return;
            leaderboardSurface = Rect(Strings.GrimoireCard, panel, 885f, 84f, 626f, 536f).gameObject;
            MenuArt.Panel((RectTransform)leaderboardSurface.transform, MenuArt.Surface, false);
            var transform = leaderboardSurface.transform;
            var holder = Rect(Strings.Grimoire, transform, 24f, 16f, 578f, 380f);
            var rig = holder.gameObject.AddComponent<OddmentPreview>();
            // The aspect ratio passed is the holder's own width over height, 578 by 380.
            rig.Build(reward, world.LocalWizard.appearance, 44, false, true, 578f / 380f, false, null, false, false, false, null, 0f, null, true);
            var image = holder.gameObject.AddComponent<RawImage>();
            image.texture = rig.Texture;
            // The preview image does not take raycasts, so it does not capture pointer input.
            image.raycastTarget = false;
            Label(transform, Strings.DragToRotate, 40f, 412f, 546f, 100f, 18, Muted);
        }

        /// <summary>
        /// Replaces the side card with a preview of the champion's name, rating, skin and items.
        /// The existing card is destroyed first in every case. A missing or unnamed champion
        /// therefore leaves no card.
        /// </summary>
        private void BuildChampionShowcase(RankedChampion champion)
        {
            if (leaderboardSurface != null) { Destroy(leaderboardSurface); leaderboardSurface = null; }
            if (champion == null || string.IsNullOrEmpty(champion.name)) return;
            leaderboardSurface = Rect(Strings.LastMatchChampion, panel, 885f, 84f, 626f, 536f).gameObject;
            MenuArt.Panel((RectTransform)leaderboardSurface.transform, MenuArt.Surface, false);
            var transform = leaderboardSurface.transform;
            Label(transform, Strings.ChampionHeading, 32f, 32f, 250f, 24f, 16, Muted, true);
            var name = Label(transform, champion.name + (champion.you ? Strings.YouMark : Strings.Empty), 32f, 60f, 250f, 48f, 32, Paper, true);
            // Long names shrink to fit the label, between 20 and 32 points.
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 20;
            name.resizeTextMaxSize = 32;
            Label(transform, Strings.CurrentRating + champion.mmr.ToString(Strings.Culture), 32f, 112f, 250f, 26f, 19, Muted);
            Label(transform, Strings.TheirSkin, 32f, 156f, 240f, 140f, 17, Muted);
            // Each item id is looked up in the store first, then among bundled entitlements. Ids
            // found in neither are dropped, and a null list becomes empty.
            var items = (champion.items ?? Array.Empty<string>()).Select(id => OddmentStore.Current.Find(id)
                ?? SpecialEntitlements.Bundled().FirstOrDefault(i => i.id == id)).Where(i => i != null).ToArray();
            var holder = Rect(Strings.ChampionPreview, transform, 290f, 16f, 320f, 504f);
            var rig = holder.gameObject.AddComponent<OddmentPreview>();
            rig.Build(null, world.LocalWizard.appearance, 43, true, false, 320f / 504f, false, null, true, false, true, items, 0f, null, true);
            // The champion's skin string is applied to the preview rig after it is built with the
            // local wizard's appearance.
            rig.Rig.GetComponent<WizardAppearance>().Wardrobe.SetSkin(WizardSkin.Parse(champion.skin));
            var image = holder.gameObject.AddComponent<RawImage>();
            image.texture = rig.Texture;
            image.raycastTarget = false;
            // The drag component gets the rig itself.
            holder.gameObject.AddComponent<OddmentPreviewDrag>().rig = rig.Rig;
        }
    }

    public sealed partial class GameMenu
    {
        public MatchReplayViewer MatchViewer => matchViewer;

        /// <summary>
        /// Opens the replay page only for a replay with at least two frames that passes validation.
        /// Otherwise it stays on the current page, with a notice for a missing or too short replay.
        /// </summary>
        public void OpenMatchReplay(MatchReplayData data)
        {
            if (data == null || data.frames.Count < 2)
            {
                if (collectorNotice != null) collectorNotice.text = Strings.MatchReplayUnavailable;
                return;
            }
            // Catch a bad replay before leaving the page.
            if (!ValidateReplayForMenu(data)) return;
            selectedReplay = data;
            Navigate(MenuPage.MatchReplay);
        }

        /// <summary>
        /// Returns false after showing a confirmation when validation throws an IO or argument
        /// exception. Other exception types are not caught here and propagate to the caller.
        /// </summary>
        private bool ValidateReplayForMenu(MatchReplayData data)
        {
            try
            {
                MatchArchive.Validate(data);
                return true;
            }
            catch (Exception error) when (error is System.IO.IOException || error is ArgumentException)
            {
                // The confirm action is a no-op. The dialog only informs the user.
                Confirm(Strings.ReplayInvalid, Strings.ReplayCorrupt, () => { });
                return false;
            }
        }

        /// <summary>
        /// Profile hub rows. The subtitle includes the player identifier only when
        /// PlayerIdentity.Valid accepts it.
        /// </summary>
        private void BuildProfilePage(ref string title, ref string sub)
        {
            title = Strings.Profile;
            var profile = world.GetComponent<MatchExperience>().CareerProfile;
            var identifier = PlayerIdentity.Current;
            sub = (PlayerIdentity.Valid(identifier) ? identifier + Strings.ColonSpace : Strings.Empty) + Strings.Level + profile.Level;
            Add(Strings.Career, Strings.Match, () => Navigate(MenuPage.Career));
            Add(Strings.CourtGoals, JourneySummary(), () => Navigate(MenuPage.CourtGoalsPage));
            Add(Strings.Training, CourtSecretsSummary(), () => Navigate(MenuPage.CourtSecrets));
            Add(Strings.ReplayLibrary, Strings.SeeTheMatchesYourDevice, () => Navigate(MenuPage.ReplayLibrary));
            Add(Strings.Leaderboard, Strings.SeeCommunityStandings, OpenLeaderboard);
            AddGiftsEntry();
            AddCupReferralRows();
        }

        /// <summary>
        /// Adds the daily challenge row. Signed-out players are sent to practice. When the cached
        /// day is stale and no fetch is running, a refresh starts. Its callback rebuilds only if
        /// the menu is open on the court goals page.
        /// </summary>
        private void AddDailyCourtRow()
        {
            if (!PlayFabAccount.Instance.SignedIn)
            {
                Add(Strings.DailyCourt, Strings.SignInForTodaysChallenge, () => Navigate(MenuPage.Practice));
                return;
            }
            var day = DailyCourt.Today;
            if (DailyCourt.Stale && !DailyCourt.Loading)
                DailyCourt.Refresh(world, () => { if (this != null && IsOpen && Page == MenuPage.CourtGoalsPage) BuildPage(); });
            // No day data yet: shows the fetch error if any, otherwise a loading message, with no
            // action.
            if (day == null)
            {
                Add(Strings.DailyCourt, DailyCourt.Error.Length > 0 ? DailyCourt.Error : Strings.GettingTodaysChallenge, null);
                return;
            }
            if (!world.Trials.Available(day.trial))
            {
                Add(Strings.DailyCourt, Strings.DailyCourtUnavailable, null);
                return;
            }
            var trial = day.trial;
            string Fmt(float score) => world.Trials.FormatScore(trial, score);
            // A trial index packs discipline and tier as discipline*3+tier. Trial 7 is discipline
            // 2, tier 1.
            var discipline = DisciplineTitles[trial / 3] + Strings.Dash + TrialChamber.Tiers[trial % 3];
            // The player's line shows the score and, when ranked, the ordinal rank out of the
            // day's player count. An attempt without a score and no attempt each have their own
            // text.
            var mine = day.Played ? (day.Scored ? Strings.ScoredForTodaysSeed + Fmt(day.mine.score)
                + (day.mine.rank > 0 ? Strings.Separator + DailyCourt.Ordinal(day.mine.rank) + Strings.Slash + day.played : Strings.Empty) + Strings.Dot
                : Strings.AttemptForTodaysSeed) : Strings.NoAttemptForTodaysSeed;
            var second = day.played == 0 ? Strings.BrowseCourtGoalsForFriends : Strings.Empty;
            if (day.played > 0)
            {
                // Names up to three other players with a positive score.
                var friends = day.friends.Where(f => !f.you && f.score > 0).Take(3).Select(f => f.name).ToList();
                if (friends.Count > 0) second = Strings.BrowseCourtGoalsFriends + string.Join(Strings.Separator, friends) + Strings.Dot;
                // The first entry of everyone is shown as the day's leader.
                if (day.everyone.Length != 0) second += Strings.TodaysLead + day.everyone[0].name + Strings.ScoreSeparator
                    + Fmt(day.everyone[0].score) + Strings.Separator + day.played + Strings.InToday;
            }
            Add(Strings.DailyCourt, discipline + Strings.Dot + mine + second + Strings.WithinGrimoires,
                day.Played ? () => OpenTrial(trial)
                    : () => OpenTrial(trial),
                day.Played ? Strings.Play : Strings.OpenDaily);
        }

        /// <summary>
        /// Returns goal progress for both fields, each as goals done over the total goal count.
        /// </summary>
        private static string JourneySummary()
        {
            var goals = CourtGoalsRecord.Shared;
            return Strings.MemoryFields + goals.Count(ArenaField.Forest) + Strings.Slash + CourtGoalText.Count + Strings.FieldSeparator
                + goals.Count(ArenaField.Kingdom) + Strings.Slash + CourtGoalText.Count + Strings.InTheKingdom;
        }

        /// <summary>
        /// Lists every court goal for the selected field, then each available discipline's trial
        /// scores and leader, then the signed-in player's week of daily results. The field shown is
        /// read once into field, and the selector flips between Forest and Kingdom.
        /// </summary>
        private void BuildGoalTracksPage(ref string title, ref string sub)
        {
            title = Strings.CourtGoals;
            var goals = CourtGoalsRecord.Shared;
            var field = journeyField;
            sub = ArenaFields.Name(field) + Strings.ColonSpace + goals.Count(field) + Strings.Slash + CourtGoalText.Count + Strings.MainGoalCommaEasy + goals.CountTier(field, GoalTier.Easy) + Strings.ComaRegular + goals.CountTier(field, GoalTier.Regular) + Strings.ComaHard + goals.CountTier(field, GoalTier.Hard) + Strings.Golden + (goals.IsDone(field, CourtGoal.Golden) ? Strings.GoldenStay : Strings.Empty) + Strings.ForCraftingAndTrial;
            Choice(Strings.Memory, Strings.SwitchFields, () => ArenaFields.Name(journeyField),
                _ => { journeyField = journeyField == ArenaField.Forest ? ArenaField.Kingdom : ArenaField.Forest; BuildPage(); });
            for (int i = 0; i < CourtGoalText.Count; i++)
            {
                var goal = (CourtGoal)i;
                var tier = CourtGoalText.Tier(goal);
                var done = goals.IsDone(field, goal);
                // A goal is hidden only when it is not yet done and its tier is locked for this
                // field.
                var hidden = !done && goals.Locked(field, tier);
                var count = goals.Progress(field, goal);
                var target = CourtGoalText.Target(goal);
                var working = done ? Strings.Done + CourtGoalText.How(goal)
                    : hidden ? CourtGoalText.HiddenHow(tier)
                    : CourtGoalText.How(goal) + (target > 1 && goal != CourtGoal.CarryAndThrow && count > 0 ? Strings.ColonSpace + count + Strings.Slash + target : Strings.Empty);
                Add((done ? Strings.Checkmark : Strings.Empty) + CourtGoalText.Name(goal), working, null, CourtGoalText.TierName(tier).ToUpperInvariant(), hidden);
            }
            for (int discipline = 0; discipline < DisciplineTitles.Length; discipline++)
            {
                // A discipline is listed only if its first tier, index discipline*3, is available.
                if (!world.Trials.Available(discipline * 3)) continue;
                // The middle tier is the one whose leader is shown. For discipline 2 the trials
                // are 6, 7 and 8, and the leader comes from 7.
                var published = discipline * 3 + 1;
                var mine = new System.Collections.Generic.List<string>();
                for (int tier = 0; tier < 3; tier++)
                {
                    var trial = discipline * 3 + tier;
                    var score = world.Trials.Best(trial);
                    // Only tiers with a positive best score appear in the player's summary.
                    if (score > 0) mine.Add(TrialChamber.Tiers[tier] + Strings.ScoreSeparator + world.Trials.FormatScore(trial, score));
                }
                var mineText = mine.Count > 0 ? Strings.Mine + string.Join(Strings.ColonSpace, mine) + Strings.Period
                    : Strings.NotAttempted;
                // The callback rebuilds this page if it is still open when leader data arrives.
                var leader = TrialAuthors.Get(world, published, () => { if (this != null && IsOpen && Page == MenuPage.CourtGoalsPage) BuildPage(); });
                // Precedence: practice-only trials show no score. A leader with a name shows name
                // and score. A leader without a name shows the reading text. With no leader, the
                // reason is shown if non-empty, otherwise the availability text.
                var practice = world.Trials.PracticeOnly(published) ? Strings.SharedSeedNoScore
                    : leader != null ? leader.name != null ? Strings.Leader + leader.name + Strings.ScoreSeparator + world.Trials.FormatScore(published, leader.score) + (leader.you ? Strings.YouTag : Strings.Empty) + Strings.Period : Strings.ReadingLeader
                    : (TrialAuthors.Reason(world, published) is string reason && reason.Length > 0 ? reason : Strings.AvailableThrough);
                Add(DisciplineTitles[discipline], mineText + Strings.SeparatorSpace + practice,
                    null, leader != null && leader.you ? Strings.Yours : Strings.Empty);
            }
            if (PlayFabAccount.Instance.SignedIn)
            {
                if (DailyCourt.Stale && !DailyCourt.Loading) DailyCourt.Refresh(world, () => { if (this != null && IsOpen && Page == MenuPage.CourtGoalsPage) BuildPage(); });
                var today = DailyCourt.Today;
                if (today?.week is { Length: > 0 })
                {
                    var cells = new System.Collections.Generic.List<string>();
                    foreach (var day in today.week)
                    {
                        // Parsable day strings become the first three letters of the weekday enum
                        // name, such as "Mon". Unparsable ones are shown as they are.
                        var label = DateTime.TryParse(day.day, out var parsed) ? parsed.DayOfWeek.ToString().Substring(0, 3) : day.day;
                        // Days without a positive score show the empty-box mark.
                        cells.Add(label + Strings.ScoreSeparator + (day.score > 0 ? world.Trials.FormatScore(day.trial, day.score) : Strings.EmptyBox));
                    }
                    Add(Strings.ThisWeek, string.Join(Strings.ColonSpace, cells) + Strings.Period,
                        () => Navigate(MenuPage.Training), Strings.Empty);
                }
            }
        }

        /// <summary>
        /// Counts secrets in the Forest field only. A count of zero returns a fixed text instead of
        /// a fraction.
        /// </summary>
        private static string CourtSecretsSummary()
        {
            var found = CourtSecretsRecord.Shared.Count(ArenaField.Forest);
            if (found == 0) return Strings.Twelve;
            return found + Strings.Slash + 6 + Strings.ForYourCurrentServer;
        }
    }
}
