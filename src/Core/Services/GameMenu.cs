/*
 * Builds parts of the game menu: the career cards for personal bests, offline record and level
 * progress, the pop-up dialogs for community challenge notices and cloud settings, and the paged
 * wardrobe collection screen. TickChallengeNotice checks the challenge feed, shows each notice key
 * once through ShowChallengeCard, and uses challengeDialog to know whether the open dialog is its
 * own. The collection screen is torn down and rebuilt as a whole: RebuildCollection calls
 * CleanupCollection, filters and sorts owned items into a tab and a six-item page, then builds
 * cards, buttons, previews and details into one focus group. The inventory's Changed event only
 * sets collectionDirty; it never rebuilds the screen directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Stat tiles for the single-match bests. Timing and speed bests show "-" until they are
        /// above zero. Count bests and air time show their value even when it is zero.
        /// </summary>
        private void BestsCard(RectTransform c, CareerProfile p)
        {
            CareerBests b = p.bests;
            // CardHead returns the y just below the header, and the tiles start there. The
            // subtitle shows the points best, or a prompt while it is still zero.
            float y = CardHead(c, "Personal Bests", b.points > 0 ? b.points.ToString("N0") + " pts" : "Play a match to set your bests", "");
            Tiles(c, y, new (string, string, string)[] {
                (b.goals.ToString("N0"), "Most goals in a match", null),
                (b.saves.ToString("N0"), "Most saves in a match", null),
                (b.assists.ToString("N0"), "Most assists in a match", null),
                (b.fastestGoal > 0 ? b.fastestGoal.ToString("0.0") + " s" : "-", "Fastest goal", "released to scored"),
                (b.longestGoal > 0 ? b.longestGoal.ToString("0.00") + " s" : "-", "Longest goal", "all of it off a bounce"),
                (b.topSpeed > 0 ? b.topSpeed.ToString("0.0") + " m/s" : "-", "Fastest the ball flew", null),
                (b.shots.ToString("N0"), "Most shots in a match", null),
                (b.steals.ToString("N0"), "Most steals in a match", null),
                (b.airSeconds.ToString("0.00") + " s", "Most time off the ground", null),
            });
        }

        /// <summary>
        /// Totals every offline record into the header, then lists sparring results per difficulty
        /// and the other local modes by how often they were played.
        /// </summary>
        private void OfflineCard(RectTransform c, CareerProfile local)
        {
            List<CareerRecord> rows = OfflineRecords(local).ToList();
            // Example: records of (4 matches, 3 wins, 1 loss) and (2, 1, 1) give played 6 and a
            // header of "4W-2". The header shows only wins and losses, not the match count.
            int played = rows.Sum(r => r.matches), won = rows.Sum(r => r.wins), lost = rows.Sum(r => r.losses);
            float y = CardHead(c, "Offline Record", played == 0 ? "No offline matches yet" : won + "W-" + lost, "Practice only");
            // Each difficulty looks up the record "spar-" plus its lower-case name, so a value
            // named Hard reads "spar-hard". A difficulty with no record gets no line. The
            // percentage is wins over wins plus losses.
            y = Lines(c, y, "Sparring ladder", Enum.GetValues(typeof(SparringDifficulty)).Cast<SparringDifficulty>()
                .Select(x => (x, r: local.Record("spar-" + x.ToString().ToLowerInvariant()))).Where(x => x.r != null)
                .Select(x => (SparringOpponents.Label(x.x), WinLoss(x.r), Percent(x.r.wins, x.r.wins + x.r.losses))));
            Lines(c, y, "Local stories", rows.OrderByDescending(r => r.matches).Select(r => (ModeName(r.key), WinLoss(r), Count(r.matches, "match", "matches"))));
        }

        /// <summary>
        /// Level header, progress bar, explanation text and the milestone levels still ahead. The
        /// cloud flag only changes whether the "Saved on this device" prefix is added.
        /// </summary>
        private void LevelsCard(RectTransform c, CareerProfile p, bool cloud)
        {
            var level = CareerLevels.Progress(p.xp);
            // level.next minus level.xp is the XP still needed inside the current level. The total
            // career XP is shown separately.
            float y = CardHead(c, "Level", "Level " + level.level, (level.next - level.xp).ToString("N0") + " to go  ·  level " + (level.level + 1) + "  ·  " + p.xp.ToString("N0") + " career XP");
            var bar = Rect("Level bar", c, 36f, y, 556f, 10f);
            bar.gameObject.AddComponent<Image>().color = MenuArt.Line;
            // The fill width scales the 556 bar by xp over next: 250 of 1000 gives 139. Mathf.Max
            // keeps the divisor at least 1, so a next of zero cannot divide by zero.
            Rect("Level fill", bar, 0f, 0f, 556f * level.xp / Mathf.Max(1, level.next), 10f).gameObject.AddComponent<Image>().color = MenuArt.Primary;
            y += 30f;
            var copy = Label(c, (cloud ? "" : "Saved on this device - ") + "Level updates after online matches, private Story stages, and rated watches.", 36f, y, 556f, 110f, 20, Paper, false, TextAnchor.UpperLeft);
            // Overflow lets a long wrapped text grow past its 110 box. The next line then moves y
            // by the text's real preferred height, with 80 as the minimum.
            copy.verticalOverflow = VerticalWrapMode.Overflow;
            y += Mathf.Max(80f, copy.preferredHeight) + 10f;
            // Only milestones above the current level are listed; at level 7 that is 10, 20, 30
            // and 40. The cast gives each entry the three-string tuple shape that Lines takes.
            Lines(c, y, "Tier requirements", new[] { 2, 5, 10, 20, 30, 40 }.Where(m => m > level.level).Select(m => ((string, string, string))("Level " + m, CareerLevels.Total(m).ToString("N0") + " career XP", "")));
        }

        /// <summary>
        /// Called repeatedly. It first closes a challenge dialog that is out of date, then opens a
        /// dialog for a new notice when the menu is free.
        /// </summary>
        private void TickChallengeNotice()
        {
            var feed = CommunityChallenges.Instance;
            if (feed == null || !IsOpen || AccountRequired) return;
            ChallengeNotice notice = feed.Notice;
            // The challenge dialog is closed when its notice is gone, when a different key has
            // replaced it, or when matchmaking starts.
            if (challengeDialog && DialogOpen && (notice == null || notice.Key != shownChallenge || (PartyService.Instance?.MatchmakingActive ?? false)))
            {
                CloseDialog();
                challengeDialog = false;
            }
            // If another path closed the dialog, the flag is cleared so a later dialog is not
            // taken for the challenge dialog.
            if (!DialogOpen) challengeDialog = false;
            // A notice waits while any dialog, online room, matchmaking, code form or the listed
            // result, replay, room and bindings pages are showing. Because shownChallenge is not
            // updated here, the same notice appears once the menu is free.
            if (notice == null || notice.Key == shownChallenge || DialogOpen || OnlineRoom.Active || (PartyService.Instance?.MatchmakingActive ?? false) || CodeForm || Page == MenuPage.Room ||
                Page == MenuPage.DuelResults || Page == MenuPage.WatchResult || Page == MenuPage.MatchReplay ||
                Page == MenuPage.MatchHighlights || Page == MenuPage.Results || Page == MenuPage.Bindings) return;
            // The key is stored before the card is shown, so dismissing the card does not bring it
            // back. A notice with a new key opens a new card.
            shownChallenge = notice.Key;
            ShowChallengeCard(feed, notice);
        }

        /// <summary>
        /// Live notices get a taller dialog (364) with room, watch and info buttons. Other notices
        /// get one at 300 with Learn More and Dismiss. Every button closes the dialog and clears
        /// challengeDialog itself, and the dialog's close callback clears it too.
        /// </summary>
        private void ShowChallengeCard(CommunityChallenges feed, ChallengeNotice notice)
        {
            bool live = notice.state == ChallengeState.Open;
            string name = string.IsNullOrEmpty(notice.name) ? "A community challenge" : notice.name;
            var panel = BeginDialog(live ? name + " is live" : name + " caught fire", live ? "Open it in a room or watch from here." : "The Syrinor has been radiating while you were away. Open it when your room is free.",
                delegate { challengeDialog = false; }, 940f, live ? 364 : 300, true);
            // Set after BeginDialog so TickChallengeNotice treats this open dialog as the
            // challenge dialog.
            challengeDialog = true;
            if (live)
            {
                var primary = DialogButton(panel, "Create Room", "The host rolls the challenge through unlocked spells.", 32f, 172f, 282f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                    // Accepting the challenge goes through CreateIfPlayable, so creating the room
                    // depends on that check.
                    CreateIfPlayable(() => feed.Accept(world));
                }, true);
                DialogButton(panel, "Learn More", "Open the community challenges screen.", 329f, 172f, 282f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                    Navigate(MenuPage.CommunityChallenges, 0);
                }, true);
                DialogButton(panel, "Watch", "Watch the challenge from here.", 626f, 172f, 282f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                    WatchChallenge(feed, notice);
                }, true);
                // This and Browse Challenges both open the same community challenges page as Learn
                // More. Only their text and layout differ.
                DialogButton(panel, "Learn Live", "What is the Syrinor?", 32f, 240f, 430f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                    Navigate(MenuPage.CommunityChallenges, 0);
                }, true, false, true);
                DialogButton(panel, "Browse Challenges", "Open the community hub.", 478f, 240f, 430f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                    Navigate(MenuPage.CommunityChallenges, 0);
                }, true, false, true);
                // Keyboard and gamepad focus starts on Create Room.
                dialogFocus.Focus(primary);
            }
            else
            {
                var primary = DialogButton(panel, "Learn More", "Open the community challenges screen.", 32f, 172f, 430f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                    Navigate(MenuPage.CommunityChallenges, 0);
                }, true);
                DialogButton(panel, "Dismiss", "Keep playing; this page opens again for a new challenge.", 478f, 172f, 430f, delegate {
                    CloseDialog();
                    challengeDialog = false;
                }, true);
                dialogFocus.Focus(primary);
            }
        }

        /// <summary>
        /// Registers the notice to be watched once it is live and clears any old room error. It
        /// then moves to the Watch page: Navigate when a session exists, ShowRoot otherwise. If the
        /// Watch page is already showing, BuildPage rebuilds it.
        /// </summary>
        private void WatchChallenge(CommunityChallenges feed, ChallengeNotice notice)
        {
            feed.WatchWhenLive(notice);
            OnlineRoom.Get().ClearError();
            if (Page != MenuPage.Watch)
            {
                if (HasSession) Navigate(MenuPage.Watch, 0);
                else ShowRoot(MenuPage.Watch);
            }
            else BuildPage();
        }

        /// <summary>
        /// Returns true when it showed the "Settings found" dialog or reloaded settings. Returns
        /// false when the menu is busy (session, dialog, online room, account gate) or nothing is
        /// pending. A pending ask is handled before a pending reload.
        /// </summary>
        private bool UpdateCloudSettings()
        {
            if (!IsOpen || HasSession || AccountRequired || DialogOpen || OnlineRoom.Active) return false;
            var asked = CloudSettings.AskPending;
            if (asked != null)
            {
                // The saved time is shown in local time when updatedAtUtc parses, and as
                // "recently" when it does not.
                string when = DateTimeOffset.TryParse(asked.updatedAtUtc, out var saved) ? saved.ToLocalTime().ToString("d MMM yyyy, h:mm tt") : "recently";
                var panel = BeginDialog("Settings found", "A version saved from " + (string.IsNullOrEmpty(asked.device) ? "another device" : asked.device) + " on " + when + " is waiting.",
                    null, 1080f, 440f, true);
                for (int i = 0; i < CloudAskChoices.Length; i++)
                {
                    // Copied into a variable declared inside the loop so each button's delegate
                    // keeps its own choice. The loop's i is shared across iterations and would
                    // hold the final count when a button is clicked.
                    bool useAccount = CloudAskChoices[i].account;
                    // Choices are placed 520 apart starting at x 40, so the first two sit at 40
                    // and 560.
                    DialogButton(panel, CloudAskChoices[i].label, CloudAskChoices[i].detail, 40 + i * 520, 300f, 480f, delegate {
                        CloseDialog();
                        CloudSettings.Accept(asked, useAccount);
                        SettingsHistory.Record(world, "Settings open by default");
                        Ruleset.Reload();
                    }, true, i == 0);
                }
                dialogFocus.First();
                return true;
            }
            // The flag is cleared before reloading so the reload and its history entry happen once
            // per request.
            if (CloudSettings.ReloadPending)
            {
                CloudSettings.ReloadPending = false;
                SettingsHistory.Record(world, "Sign-in settings loaded");
                Ruleset.Reload();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Offers a way back to the settings that the account settings replaced. It is left out
        /// while a settings ask is still pending. During an online session the entry has no action
        /// and only explains that the restore happens on leaving.
        /// </summary>
        private void AddRestorePreviousSettings()
        {
            if (!CloudSettings.HasReplaced || CloudSettings.AskPending != null) return;
            if (HasSession || OnlineRoom.Active)
            {
                Add("Restore previous settings", "The original options saved here become current when you leave this online session.", null, "", true);
                return;
            }
            Add("Restore previous settings", "The original options saved here replace the account options now.", delegate {
                Confirm("Restore previous settings?", "The account's current options are replaced; the original local options come back and update the account.", delegate {
                    SettingsHistory.Record(world, "Previous settings restored");
                    // Reloads the ruleset only when the restore reports success. Otherwise the
                    // current page is rebuilt.
                    if (CloudSettings.RestoreReplaced()) Ruleset.Reload();
                    else BuildPage();
                });
            }, "", false);
        }
        /// <summary>
        /// Headwear counts as a costume only when its costume flag is set. Other headwear is left
        /// out of the collection.
        /// </summary>
        private static bool IsCostume(Oddment i) => i != null && i.slot == CosmeticSlots.Headwear && i.costume;

        /// <summary>Opens My Collection.</summary>
        public void OpenCollection()
        {
            // Clears the notice and saved-state flags and loads the skin draft before the wardrobe
            // opens on the Collection page.
            collectionNotice = "";
            collectionShowSaved = false;
            LoadSkinDraft();
            OpenWardrobe(MenuPage.Collection);
        }

        /// <summary>
        /// Only marks the screen stale, so several inventory changes lead to one rebuild.
        /// </summary>
        private void CollectionChanged() => collectionDirty = true;

        /// <summary>
        /// Undoes one collection build. With keepPreviews, the preview shelf is hidden, moved back
        /// under the menu surface and deactivated so a rebuild can reuse it. Otherwise it is
        /// destroyed.
        /// </summary>
        private void CleanupCollection(bool keepPreviews = false)
        {
            // Unsubscribing before dropping the reference stops the old inventory from marking the
            // screen dirty after a rebuild.
            if (collectionInventory != null) collectionInventory.Changed -= CollectionChanged;
            collectionInventory = null;
            if (keepPreviews && collectionPreviews != null)
            {
                collectionPreviews.Hide();
                collectionPreviews.transform.SetParent(surface.transform, false);
                collectionPreviews.gameObject.SetActive(false);
            }
            else
            {
                if (collectionPreviews != null) Destroy(collectionPreviews.gameObject);
                collectionPreviews = null;
            }
            if (collectionSurface != null)
            {
                // Deactivated first because Destroy only takes effect later in the frame. Without
                // this the old surface would stay visible until then.
                collectionSurface.SetActive(false);
                Destroy(collectionSurface);
                collectionSurface = null;
            }
            collectionPreview = null;
            collectionFocus = null;
            collectionActions = null;
            collectionCards.Clear();
            collectionButtonColors.Clear();
            collectionMutations.Clear();
            CleanupSkinPicker();
        }

        /// <summary>
        /// A plain rebuild that does not force focus onto the category buttons.
        /// </summary>
        private void BuildCollection() => RebuildCollection(false);

        /// <summary>
        /// Rebuilds the whole collection screen. focusCategory puts focus on the active tab button,
        /// and keepPreviews reuses the preview shelf.
        /// </summary>
        private void RebuildCollection(bool focusCategory, bool keepPreviews = true)
        {
            // The read snapshot is held for the entire build, so all lookups see one consistent
            // state of the assets.
            using (CollectionAsset.BeginReadSnapshot())
            {
            // If focus was already on a category button, it stays there after the rebuild.
            focusCategory = focusCategory || collectionFocus?.Current?.name.StartsWith("Wardrobe Category ") == true;
            CleanupCollection(keepPreviews);
            collectionDirty = false;
            collectionActionFocus = false;
            panel.gameObject.SetActive(false);
            collectionInventory = OddmentStore.Current;
            collectionInventory.Changed += CollectionChanged;
            var store = collectionInventory;
            // Keeps owned items, drops headwear that is not a costume, and hides handicapped items
            // in networked play unless the store is a preview. Duplicate ids keep only their first
            // entry.
            Oddment[] all = store.Items.Where(i => store.Owns(i.id) && (i.slot != CosmeticSlots.Headwear || IsCostume(i)) && !(world.Networked && !store.IsPreview && Ruleset.IsHandicapped(i))).GroupBy(i => i.id).Select(g => g.First()).ToArray();
            collectionOwned = all;
            // Tab 4 lists outfit cards sorted by title. Tab 1 lists costumes. Any other tab
            // matches the item slot to its index in CollectionSlots. The skin tab lists nothing
            // because it has its own picker.
            collectionItems = SkinTabOpen ? Array.Empty<Oddment>() : collectionTab == 4 ? CollectionOutfitCards(all).OrderBy(i => i.title, StringComparer.CurrentCultureIgnoreCase).ToArray() :
                all.Where(i => collectionTab == 1 ? IsCostume(i) : Array.IndexOf(CollectionSlots, i.slot) == collectionTab).OrderBy(i => i.slot).ThenBy(i => i.title, StringComparer.CurrentCultureIgnoreCase).ToArray();
            if (collectionReveal != null)
            {
                // A pending reveal jumps to the page holding that item: index 13 gives page 2. The
                // reveal is used once and then cleared.
                int index = Array.FindIndex(collectionItems, i => i.id == collectionReveal);
                if (index >= 0)
                {
                    collectionSelected = collectionReveal;
                    collectionPage = index / 6;
                    focusCategory = false;
                }
                collectionReveal = null;
            }
            // Rounds up to whole pages of six, with at least one page. 13 items give 3 pages and 0
            // items give 1.
            int pages = Math.Max(1, (collectionItems.Length + 6 - 1) / 6);
            collectionPage = Mathf.Clamp(collectionPage, 0, pages - 1);
            Oddment[] visible = collectionItems.Skip(collectionPage * 6).Take(6).ToArray();
            // If the selection is not on this page, the first visible item is selected, or nothing
            // when the page is empty.
            if (!visible.Any(i => i.id == collectionSelected))
            {
                collectionSelected = visible.FirstOrDefault()?.id;
                collectionShowSaved = false;
            }
            collectionSurface = Rect("Collection Surface", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch((RectTransform)collectionSurface.transform);
            MenuArt.Backdrop(collectionSurface.transform, "Collection Backdrop", 1f);
            collectionPanel = Rect("Collection Panel", collectionSurface.transform, 0f, 0f, 1600f, 900f);
            collectionPanel.anchorMin = collectionPanel.anchorMax = collectionPanel.pivot = new Vector2(.5f, .5f);
            collectionPanel.anchoredPosition = Vector2.zero;
            collectionFocus = new MenuFocusGroup(false);
            collectionCard = null;
            MenuArt.Panel(Rect("Collection Rail", collectionPanel, 48f, 32f, 912f, 796f), MenuArt.Surface);
            AddCollectionButton("My Collection", "‹  Wardrobe", 72f, WardrobeTabsY, 88f, Back, WardrobeTabHeight, 19);
            WardrobeTabs(
                collectionPanel,
                (n, t, x, y, w, a) => AddCollectionButton(n, t, x, y, w, a, WardrobeTabHeight, 19, false));
            Oddment[] pageItems = visible;
            int count = all.Length;
            Label(collectionPanel, count + " owned", CollectionGridX, 30f, 216f, 30f, 20, Muted, false, TextAnchor.MiddleRight);
            Rule(collectionPanel.transform, "Collection Divider", CollectionGap, 120f, 864f);
            for (int i = 0; i < CollectionTabs.Length; i++)
            {
                int tab = i;
                // Tabs from index 3 onward get an extra 20 of spacing, which splits the list into
                // two groups.
                float y = CollectionTilesY + i * WardrobeTabHeight + (i >= 3 ? 20f : 0f);
                var button = AddCollectionButton("Wardrobe Category " + i, CollectionTabs[i], 72f, y, 160f, delegate { SetCollectionTab(tab); }, ChipHeight, 20, tab == collectionTab);
                // Remembered so focusCategory can move focus back to this button.
                if (tab == collectionTab) activeCollectionTab = button;
            }
            Rule(collectionPanel.transform, "Collection Category Divider", CollectionGap, 628f, 136f);
            // The folder button only appears for a store that is not a preview.
            if (!store.IsPreview) AddCollectionButton("Library", "Open or export the folder", CollectionGap, 772f, 160f, () => OpenOddmentsFolder(), 36f, 18, false);
            if (!SkinTabOpen) HallDiscovery(collectionPanel, collectionFocus, CollectionGridX, 148f, 668f);
            for (int i = 0; i < pageItems.Length; i++) BuildCollectionCard(pageItems[i], i);
            Button empty = null;
            if (SkinTabOpen)
            {
                BuildSkinPicker();
            }
            else if (pageItems.Length == 0)
            {
                // The ember tab gets its own empty-state text and button when the Syrinoring
                // feature is on.
                bool emberTab = collectionTab == 2 && Syrinoring.Enabled;
                string text = collectionTab == 1 ? "No outfits yet." : count == 0 && !emberTab ? "Wear your wizard." : "No " + CollectionTabs[collectionTab].ToLowerInvariant() + " in this page.";
                Label(collectionPanel, text, 826f, 380f, 608f, 48f, 30, Paper, true);
                Label(collectionPanel, emberTab ? "Watch to learn the forge." : count == 0 ? "Pick a shape, colour your tenue, and make it your own." : "Move to another page to keep browsing.", 826f, 446f, 600f, 90f, 21, Muted, false);
                empty = AddCollectionButton("Collection Action", emberTab ? "Open Syrinor" : count == 0 ? "Open Wardrobe" : "Open Library", 826f, 550f, 280f,
                    emberTab ? OpenSyrinoring : count == 0 ? (Action)OpenOddments : delegate { OpenOddmentsFolder(); }, 52f, 21, true);
            }
            // Pager buttons appear only when there is more than one page. Each button is disabled
            // at its end of the range.
            if (!SkinTabOpen && count > 0 && pages > 1)
            {
                AddCollectionButton("Previous Page", "‹", 484f, 778f, 48f, delegate { ChangeCollectionPage(-1); }, ChipHeight, 26, false).interactable = collectionPage > 0;
                Label(collectionPanel, (collectionPage + 1) + " / " + pages, 548f, 784f, 128f, 28f, 19, Muted, false, TextAnchor.MiddleCenter);
                AddCollectionButton("Next Page", "›", 692f, 778f, 48f, delegate { ChangeCollectionPage(1); }, ChipHeight, 26, false).interactable = collectionPage + 1 < pages;
            }
            var hintBar = MenuArt.Panel(Rect("Wardrobe Hint Footer", collectionPanel, 48f, 840f, 912f, WardrobeTabHeight), MenuArt.Surface, false);
            hintBar.raycastTarget = false;
            collectionHints = Label(collectionPanel, "", 72f, 847f, 864f, 30f, 18, Paper, false);
            collectionHints.gameObject.AddComponent<MenuPromptStrip>();
            collectionFocus.OnFocused = i => RefreshCollectionHints();
            // The shelf is reused when it survived cleanup, then moved under the new surface.
            // "Base" is always added before the item previews.
            collectionPreviews = ReuseShelf(collectionPreviews, 1.0566038f);
            collectionPreviews.Hold = null;
            collectionPreviews.transform.SetParent(collectionSurface.transform, false);
            collectionPreviews.BeginPage();
            collectionPreviews.Add("Base", null);
            // Items still waiting for their ember reveal get no 3D preview.
            foreach (Oddment i in visible)
                if (!SyrinorAsset.ValidItem(i) || i.castRevealed)
                    collectionPreviews.Add(i.id, i, collectionTab == 4 ? SetPieces(i) : null);
            collectionPreviews.Prepare();
            // While the category tab has focus, nothing is selected, so the details panel starts
            // empty.
            if (focusCategory && !SkinTabOpen) collectionSelected = null;
            if (collectionNotice != null) collectionHints.text = collectionNotice;
            BuildCollectionDetails(collectionInventory.Find(collectionSelected));
            // Focus order: the category tab, then the first skin row, then the selected card, then
            // the empty-state button, then the first element in the group.
            if (focusCategory) collectionFocus.Focus(activeCollectionTab);
            else if (SkinTabOpen) collectionFocus.Focus(skinRows[0]);
            else if (collectionCard != null) collectionFocus.Focus(collectionCard);
            else if (empty != null) collectionFocus.Focus(empty);
            else collectionFocus.First();
            TickCollection();
            }
        }

        /// <summary>
        /// A one-unit-high divider in the line colour. It ignores raycasts so it never blocks
        /// clicks.
        /// </summary>
        private void Rule(Transform parent, string name, float x, float y, float width)
        {
            var image = Rect(name, parent, x, y, width, 1f).gameObject.AddComponent<Image>();
            image.color = MenuArt.Line;
            image.raycastTarget = false;
        }

        /// <summary>
        /// On the outfits tab, a set piece counts as equipped only when the whole set is worn.
        /// Everywhere else the item's own equipped state decides.
        /// </summary>
        private bool CollectionItemEquipped(Oddment item) => item != null && (collectionTab == 4 && WardrobeSets.IsSetPiece(item) ? WardrobeSets.FullyEquipped(item, collectionInventory.Profile.equipped) : collectionInventory.Equipped(item.id));

        /// <summary>
        /// Cards sit in three columns, 228 apart across and 206 apart down: index 4 is column 1,
        /// row 1. Each card's button goes into the focus group and is mapped to its item id.
        /// </summary>
        private void BuildCollectionCard(Oddment item, int index)
        {
            float x = CollectionGridX + index % 3 * 228f;
            float y = CollectionGridY + index / 3 * 206f;
            var card = Rect("Collection Card " + item.id, collectionPanel, x, y, CollectionCardWidth, CollectionCardHeight);
            var edge = MenuArt.Panel(card, MenuArt.Line);
            var plate = Rect("Collection Portrait", card, 2f, 2f, 208f, 186f);
            MenuArt.Panel(plate, MenuArt.Surface, true);
            // Ember items that are not yet revealed show a sigil instead of a rendered preview.
            bool pending = SyrinorAsset.ValidItem(item) && !item.castRevealed;
            if (pending)
            {
                var seal = (Graphic)Rect("Ember pending", plate, 82f, 22f, WardrobeTabHeight, 76f).gameObject.AddComponent<EmberSigil>();
                seal.color = Gold;
                seal.raycastTarget = false;
            }
            else
            {
                Oddment[] look = collectionTab == 4 ? SetPieces(item) : Array.Empty<Oddment>();
                var preview = (RawImage)Rect("Collection Preview", plate, 0f, 0f, 208f, 128f).gameObject.AddComponent<RawImage>();
                preview.raycastTarget = false;
                int stageIndex = index;
                var appearance = world.LocalWizard.appearance;
                // The set pieces are passed to the preview only when there are two or more.
                look = look.Length > 1 ? look : null;
                // The snapshot key combines the item, any set pieces and the saved skin string, so
                // a skin change produces a new image instead of a cached old one.
                string key = "collection-" + OddmentPresentation.VisualKey(item) + "-" + (look == null ? "" : string.Join("-", look.Select(OddmentPresentation.VisualKey))) + "-" +
                             PlayerPrefs.GetString(WizardSkin.SaveKey, "");
                PreviewSnapshots.Show(preview, key, p => ConfigureCollectionPreview(p, stageIndex, item, look, appearance), item.slot == OddmentStore.Trails);
            }
            var title = Label(plate, pending ? "Ember pending" : ShelfTitle(item, 34), WatchResultSeconds, 134f, WardrobeTabsX, 48f, 20, Paper, true, TextAnchor.MiddleLeft);
            title.raycastTarget = false;
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 16;
            title.resizeTextMaxSize = 20;
            if (CollectionItemEquipped(item))
            {
                MenuArt.Panel(Rect("Equipped Label", plate, 8f, 8f, 104f, 26f), MenuArt.Surface, false).raycastTarget = false;
                Label(plate, "EQUIPPED", CollectionGap, 10f, 88f, 22f, 15, Teal, true).raycastTarget = false;
            }
            var button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = edge;
            button.onClick.AddListener(() => ShowCollectionItem(item));
            collectionFocus.Add(button);
            // Lets focus and click handling find the item id behind a card button.
            collectionCards[button] = item.id;
            // The card for the selected item becomes the default focus target.
            if (item.id == collectionSelected) collectionCard = button;
        }

        /// <summary>
        /// Primary or selected buttons get a teal fill with surface-coloured text. The rest get a
        /// clear fill. The fill is stored per button, mutation buttons are tracked separately, and
        /// every button joins the collection focus group.
        /// </summary>
        private Button AddCollectionButton(string name, string title, float x, float y, float width, Action action, float height = 44f, int size = 20, bool primary = false, bool selected = false, bool mutation = false)
        {
            var button = Button(Rect(name, collectionPanel, x, y, width, height), title, action, size);
            var color = primary || selected ? Teal : Color.clear;
            button.image.color = color;
            var label = button.GetComponentInChildren<Text>();
            label.color = primary || selected ? MenuArt.Surface : Paper;
            // Category, previous-page and library buttons have their labels left-aligned and inset
            // rather than centred.
            if (name.StartsWith("Wardrobe Category ", StringComparison.Ordinal) || name == "Previous Page" || name == "Library")
            {
                label.alignment = TextAnchor.MiddleLeft;
                Stretch(label.rectTransform);
                label.rectTransform.offsetMin = new Vector2(CollectionGap, 0f);
                label.rectTransform.offsetMax = new Vector2(-8f, 0f);
            }
            collectionButtonColors[button] = color;
            if (mutation) collectionMutations.Add(button);
            collectionFocus.Add(button);
            return button;
        }
    }
}
