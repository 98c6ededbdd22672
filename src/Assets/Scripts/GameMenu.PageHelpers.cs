/*
 * Small handlers that the menu wires to buttons, dialogs and async callbacks across several pages:
 * replay naming, update and release dialogs, replay library filtering and paging, render jobs,
 * replay restore, settings history, the campaign shop, the wallet and the top-up keypad. Most
 * handlers change a menu field, such as a page index, the replay filter or the shop selection, and
 * then call BuildPage to redraw. Others close the current dialog and refresh the release menu when
 * the Attract or Settings page is showing. Paged lists wrap their index with modular arithmetic,
 * so stepping past either end lands on the other end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Text = Torrinex.Wording.Text;
namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Writes the cleaned name (CollectorRecipes.Clean with a limit of 60) into the report
        /// before awaiting the save, so the new name is in place while the save runs. Notices are
        /// shown only if exp.Recording is still the same object after the await, because another
        /// recording may have been opened in the meantime. As an async void method it catches its
        /// own exceptions, since a caller could not observe them.
        /// </summary>
        async void SaveReplayName(string value)
        {
            var exp = world.GetComponent<MatchExperience>();
            var saved = exp.Recording;
            var previous = saved.report.replayName;
            var name = CollectorRecipes.Clean(value, 60);
            saved.report.replayName = name;
            SetPostNotice(Text.Manage.SavingName);
            try
            {
                await exp.SaveReplayNameAsync(saved);
                if (exp.Recording == saved)
                    SetPostNotice(Text.Manage.NameSaved + name);
            }
            catch (Exception e)
            {
                // Rolls back only if no later call has replaced the name. If "A" is still saving
                // when "B" is set and the "A" save then fails, replayName is "B" and stays "B".
                if (saved.report.replayName == name)
                    saved.report.replayName = previous;
                Debug.LogWarning(Text.Manage.NameFailed + e);
                if (exp.Recording == saved)
                    SetPostNotice(Text.Manage.NameRetry);
            }
        }
        void SubmitReplayName(InputField input)
        {
            // SaveReplayName returns at its first await, so the dialog closes straight away while
            // the save finishes in the background.
            SaveReplayName(input.text);
            CloseDialog();
        }
        void DismissPreparedUpdate(PreparedPcBuild build)
        {
            preparedUpdate.Dismiss(build.id);
            CloseDialog();
            if (Page == MenuPage.Attract || Page == MenuPage.Settings) RefreshReleaseMenu();
        }
        void InstallPreparedUpdate(PreparedPcBuild build)
        {
            // Polls first so that a dialog left open for an older build cannot install it. On a
            // mismatch the dialog closes, and the dialog for the newer build opens if one is now
            // available.
            preparedUpdate.Poll();
            if (preparedUpdate.Available?.id != build.id)
            {
                CloseDialog();
                if (Page == MenuPage.Attract || Page == MenuPage.Settings) RefreshReleaseMenu();
                if (preparedUpdate.Available != null) ShowUpdateReady();
                return;
            }
            // Flushes physics and saves the wizard settings and PlayerPrefs before the updater
            // takes over, so that current state is written out before the update begins.
            world.Physics.Flush();
            world.LocalWizard.view.Settings.Save();
            UnityEngine.PlayerPrefs.Save();
            retryPublicRelease = null;
            GameUpdater.Instance.BeginPrepared(build);
            ShowUpdateProgress(GameUpdater.Instance);
        }
        static bool HasTitle(Row row, string selected) => row.title == selected;
        /// <summary>
        /// The home row's title depends on the page: the Settings title on the Settings page,
        /// otherwise the Attract title.
        /// </summary>
        bool IsHomeRow(Row row) => row.title == (Page == MenuPage.Settings ? Text.Mode.Settings : Text.Mode.Attract);
        void OpenRelease(PublishedGameRelease release, bool integrated)
        {
            if (integrated)
            {
                StartGameUpdate(release);
                return;
            }
            // A non-integrated release opens ReleaseUpdate.DownloadUrl externally instead of
            // updating in place.
            Application.OpenURL(ReleaseUpdate.DownloadUrl);
        }
        void ShowReleaseNotesPage(UnityEngine.UI.Text notes, List<string> pages, int page, UnityEngine.UI.Text pageLabel, Button previous, Button next)
        {
            notes.text = pages[page];
            // With 3 pages and page 1, the label is "2", then Text.Update.Of, then "3". A single
            // page gets an empty label. Either button may be null, which the Unity bool checks
            // below allow.
            pageLabel.text = pages.Count > 1 ? (page + 1) + Text.Update.Of + pages.Count : Text.Terms.Empty;
            if (previous) previous.interactable = page > 0;
            if (next) next.interactable = page + 1 < pages.Count;
        }
        void DismissRelease(PublishedGameRelease release)
        {
            // Private builds are dismissed through privateUpdate without an id, and public
            // releases through releaseUpdate by id.
            if (release.privateBuild) privateUpdate.Dismiss();
            else releaseUpdate.Dismiss(release.id);
            CloseDialog();
            if (Page == MenuPage.Attract || Page == MenuPage.Settings) RefreshReleaseMenu();
        }
        void BeginRelease(PublishedGameRelease release, bool integrated)
        {
            if (integrated)
            {
                if (release.privateBuild)
                {
                    // An integrated private build is downloaded by a coroutine and does not go
                    // through StartGameUpdate.
                    StartCoroutine(DownloadPrivateBuild(release));
                    return;
                }
                StartGameUpdate(release);
                return;
            }
            Application.OpenURL(ReleaseUpdate.DownloadUrl);
        }
        /// <summary>
        /// Does no bounds check, so it must only be called while page &gt; 0, or pages[page] is
        /// read at -1. When the first page is reached, the previous button becomes
        /// non-interactable, so focus moves to next. Unlike ShowReleaseNotesPage, it requires both
        /// buttons to be non-null.
        /// </summary>
        int PreviousReleaseNotesPage(int page, UnityEngine.UI.Text notes, List<string> pages, UnityEngine.UI.Text pageLabel, Button previous, Button next)
        {
            page--;
            ShowReleaseNotesPage(notes, pages, page, pageLabel, previous, next);
            if (!previous.interactable) dialogFocus.Focus(next);
            return page;
        }
        /// <summary>
        /// Mirrors PreviousReleaseNotesPage: it must only be called while page + 1 &lt;
        /// pages.Count, and focus moves to previous once the last page disables next.
        /// </summary>
        int NextReleaseNotesPage(int page, UnityEngine.UI.Text notes, List<string> pages, UnityEngine.UI.Text pageLabel, Button previous, Button next)
        {
            page++;
            ShowReleaseNotesPage(notes, pages, page, pageLabel, previous, next);
            if (!next.interactable) dialogFocus.Focus(previous);
            return page;
        }
        void CancelUpdate(GameUpdater updater)
        {
            updater.Cancel();
            CloseDialog();
        }
        void StartSelectedRelease(PublishedGameRelease selectedRelease) => StartGameUpdate(selectedRelease);
        static bool Unseen(HashSet<string> seen, string key) => !seen.Contains(key);
        /// <summary>
        /// Takes the seat's account from s.accounts when the array covers index i. Otherwise seat 1
        /// falls back to secondAccount and seat 0 to firstAccount. With accounts null, i = 1 gives
        /// secondAccount, and i = 2 gives an empty account.
        /// </summary>
        static string SeatName(MatchReplaySummary s, int i)
        {
            string account;
            if (i < (s.accounts?.Length ?? 0)) account = s.accounts[i];
            else if (i == 1) account = s.secondAccount;
            else if (i == 0) account = s.firstAccount;
            else account = Text.Terms.Empty;
            return ReplayNames.Display(account, ReplayFilter.Names(s).ElementAtOrDefault(i) ?? Text.Terms.Empty);
        }
        /// <summary>
        /// An entry without a summary passes only while the filter is inactive.
        /// </summary>
        static bool Accepts(ReplayFilter filter, ReplayEntry e) =>
            e.summary != null ? filter.Matches(e.summary, e.seat, e.opponents, null) : !filter.Active;
        /// <summary>
        /// Progress is shown as a whole percentage rounded down, so 0.437 shows 43, and only while
        /// the job is active.
        /// </summary>
        string RenderJobStatus(ReplayRenderJob job) =>
            job.state + (job.Active ? Text.Render.ProgressOpen + Mathf.FloorToInt(job.progress * 100f) + Text.Render.ProgressClose : Text.Terms.Empty);
        static void OpenRenderFolder(ReplayRenderJob job)
        {
            // Creates the folder first so the opened location exists. The trailing separator makes
            // the full path a directory before it is turned into a file URI.
            Directory.CreateDirectory(job.folder);
            Application.OpenURL(new Uri(Path.GetFullPath(job.folder) + Path.DirectorySeparatorChar).AbsoluteUri);
        }
        void CancelRenderJob(ReplayRenderJob job)
        {
            ReplayRenderJobs.Cancel(job.id);
            BuildPage();
        }
        void OpenReplayExport() => Navigate(MenuPage.ReplayExport, 0);
        void OpenReplayFilters() => Navigate(MenuPage.ReplayFilters, 0);
        void OpenManageReplays() => Navigate(MenuPage.ManageReplays, 0);
        void ClearReplayFilter()
        {
            replayFilter.Clear();
            replayLibraryPage = 0;
            BuildPage();
        }
        string ReplayLibraryPageLabel(int pages) => (replayLibraryPage + 1) + Text.Update.Of + pages;
        void TurnReplayLibraryPage(int pages, int step)
        {
            // Wraps in both directions: with 5 pages, page 0 and step -1, (0 - 1 + 5) % 5 = 4. It
            // needs pages > 0 and a step no larger than pages.
            replayLibraryPage = (replayLibraryPage + step + pages) % pages;
            BuildPage();
        }
        static string LineText(string line) => line;
        void OpenReplayPath(string path) => OpenReplayFile(path);
        /// <summary>
        /// Applies the change to a copy of the filter and counts the entries that match it, leaving
        /// the live replayFilter untouched.
        /// </summary>
        int CountMatching(List<ReplayEntry> all, Action<ReplayFilter> change)
        {
            var candidate = replayFilter.Copy();
            change(candidate);
            return Filtered(all, candidate).Count();
        }
        /// <summary>
        /// The label callback appends a match count computed on a filter copy with the current
        /// value applied. The Everything label is shown bare. The change callback steps through
        /// options, wrapping around; a current value not found in options is treated as index 0.
        /// With 4 options, index 3 and direction +1, it lands on index 0. Any change resets the
        /// library to its first page.
        /// </summary>
        void FilterChoice<T>(List<ReplayEntry> all, string name, string about, T[] options, Func<T> get, Action<ReplayFilter, T> set, Func<T, string> label)
        {
            Choice(name, about, () =>
            {
                var value = get();
                var text = label(value);
                return text == Text.Filters.Everything ? text : WithCount(text, CountMatching(all, f => set(f, value)));
            }, direction =>
            {
                var current = Array.IndexOf(options, get()); if (current < 0) current = 0;
                set(replayFilter, options[(current + direction + options.Length) % options.Length]);
                replayLibraryPage = 0;
                BuildPage();
            });
        }
        string SortLabel() => ReplayFilter.Name(replayFilter.sort);
        void CycleSort(int step)
        {
            // Cycles through four sort values: from 3 with step +1, (3 + 1 + 4) % 4 = 0.
            replayFilter.sort = (ReplayFilter.Sort)(((int)replayFilter.sort + step + 4) % 4);
            replayLibraryPage = 0;
            BuildPage();
        }
        ReplayFilter.Result FilterResult() => replayFilter.result;
        string FilterType() => replayFilter.type;
        int FilterCourt() => replayFilter.court;
        int FilterHoops() => replayFilter.hoops;
        string FilterOpponent() => replayFilter.opponent;
        ReplayFilter.Margin FilterMargin() => replayFilter.margin;
        ReplayFilter.Length FilterLength() => replayFilter.length;
        ReplayFilter.Goals FilterGoals() => replayFilter.goals;
        void LeaveReplayFilters() => Back();
        static MatchReplaySummary ReadSummary(string path) => ReplayIndex.Read(path);
        /// <summary>
        /// Returns the path it committed, so the call can be used where a path result is expected.
        /// </summary>
        static string CommitSummary(string path, ReplayIndex.Stamp stamp, MatchReplaySummary summary)
        {
            ReplayIndex.Commit(path, stamp, summary);
            return path;
        }
        /// <summary>
        /// An item can be restored only when it is actionable and not already queued.
        /// </summary>
        static bool CanRestore(ReplayRestoreService service, RestoreItem item) => item.Actionable && !service.Queued(item);
        string ReplayRestorePageLabel(int pages) => (replayRestorePage + 1) + Text.Update.Of + pages;
        void TurnReplayRestorePage(int pages, int step)
        {
            // Uses the same wrap as the library pages, but on replayRestorePage.
            replayRestorePage = (replayRestorePage + step + pages) % pages;
            BuildPage();
        }
        void ViewRestoredReplay(RestoreItem captured) => OpenReplayFile(Path.Combine(MatchArchive.Folder, captured.savedAs));
        static void RestoreOne(ReplayRestoreService service, RestoreItem captured) => service.RestoreOne(captured);
        static string RestoreItemState(ReplayRestoreService service, RestoreItem item) =>
            item.state + (service.Queued(item) ? Text.Restore.Queued : Text.Terms.Empty);
        /// <summary>
        /// Compares against the live scheme when rulesetAppliesNow is set, otherwise against
        /// localScheme.
        /// </summary>
        bool IsActiveRuleset((ControlScheme, string) ruleset, ControlScheme live) =>
            ruleset.Item1 == (rulesetAppliesNow ? live : localScheme);
        void ChooseRuleset(ControlScheme choice) => PickRuleset(choice);
        void RecordSettingsSnapshot()
        {
            var snapshot = SettingsHistory.Record(world, Text.Settings.SnapshotReason);
            // A null snapshot means nothing was recorded, and the notice says so.
            settingsHistoryNotice = snapshot == null ? Text.Settings.NothingRecorded : Text.Settings.SavedPrefix + SettingsHistory.Label(snapshot) + Text.Terms.Closing;
            BuildPage();
        }
        string SettingsHistoryPageLabel(int pages) => (settingsHistoryPage + 1) + Text.Update.Of + pages;
        void TurnSettingsHistoryPage(int pages, int step)
        {
            settingsHistoryPage = (settingsHistoryPage + step + pages) % pages;
            BuildPage();
        }
        void ConfirmSettingsRestore(SettingsSnapshot entry, string differences)
        {
            Confirm(Text.Settings.RestoreTitle, SettingsHistory.Label(entry) + Text.Settings.RestoreSeparator + differences + Text.Settings.RestoreQuestion,
                () => RestoreSettingsSnapshot(entry));
        }
        void RestoreSettingsSnapshot(SettingsSnapshot entry)
        {
            // Records the current settings into history before restoring, so the pre-restore state
            // remains available as an entry.
            SettingsHistory.Record(world, Text.Settings.BeforeRestoreReason);
            settingsHistoryNotice = SettingsHistory.Restore(world, entry);
            // Skips the rebuild if the menu has been destroyed, caught by Unity's null check on
            // this, or has been closed.
            if (this != null && IsOpen) BuildPage();
        }
        /// <summary>
        /// Matches items sharing the outfit's castAsset, keeping only those
        /// CollectionAsset.ValidItem accepts.
        /// </summary>
        static bool SameCast(Oddment outfit, Oddment item) => item.castAsset == outfit.castAsset && CollectionAsset.ValidItem(item);
        static DateTimeOffset CampaignNow(IShopCampaignInventory provider) => provider.CampaignNow;
        void LockCampaignButtons()
        {
            // Returns early if the menu object has been destroyed. Otherwise disables the canvas
            // buttons named Back, Menu or SyncSettings.
            if (this == null) return;
            foreach (var button in Canvas.GetComponentsInChildren<Button>())
                if (button.name == Text.Controls.Back || button.name == Text.Controls.Menu || button.name == Text.Controls.SyncSettings)
                    button.interactable = false;
        }
        Button AddCampaignControl(string name, string title, float x, float y, float width, Action action) =>
            AddShopControl(name, title, shopPanel, x, y, width, WardrobeTabHeight, action, false);
        void OpenEmptyCampaignWallet() => OpenCampaignWallet(0);
        static bool OwnsCampaignOutfit(IShopCampaignInventory provider, Oddment item) => provider.OwnsCampaignOutfit(item.id);
        /// <summary>
        /// When sparks are needed, the wallet opens with the price instead of the collection
        /// confirmation.
        /// </summary>
        void CollectCampaign(bool needsSparks, int price)
        {
            if (needsSparks)
            {
                OpenCampaignWallet(price);
                return;
            }
            ConfirmCampaignCollection(price);
        }
        void ConfirmCampaignReset(OddmentStore local)
        {
            ConfirmDialog(Text.Campaign.ResetTitle, Text.Campaign.ResetNotes, () => ResetCampaignPreview(local), Text.Common.Reset);
        }
        void ResetCampaignPreview(OddmentStore local)
        {
            local.ResetCampaignPreview();
            BuildCampaignShop(false);
        }
        void SelectShopCard(Button card)
        {
            // A card missing from shopCardIndices leaves the current selection unchanged.
            if (shopCardIndices.TryGetValue(card, out var index)) shopSelection = index;
        }
        bool IsSelectedShopCard(KeyValuePair<Button, int> card) => card.Value == shopSelection;
        void ShowShopTab(int tab) => SetShopTab(tab);
        void ShowCampaignCard(int index, Oddment outfit)
        {
            shopSelection = index;
            ShowCampaignOutfit(outfit, null);
        }
        void EquipCampaignCard(Oddment outfit) => EquipCampaignOutfit(outfit);
        void ConfirmCampaignPurchase(Oddment outfit, int reviewedPrice)
        {
            // The balance shown after purchase is clamped at zero: a balance of 50 and a price of
            // 80 shows 0. The price unit switches to the preview unit while the store is in
            // preview.
            ConfirmDialog(Text.Campaign.BuyPrefix + outfit.title + Text.Campaign.BuySuffix,
                Text.Campaign.PricePrefix + outfit.paidPrice.ToString(Text.Terms.InvariantNumber)
                + (OddmentStore.Current.IsPreview ? Text.Campaign.PreviewUnit : Text.Campaign.SparksUnit)
                + Text.Campaign.BalanceAfter
                + Math.Max(0, OddmentStore.Current.Profile.paidBalance - outfit.paidPrice).ToString(Text.Terms.InvariantNumber)
                + Text.Campaign.SparksUnit,
                () => BuyCampaign(outfit, reviewedPrice), Text.Common.Buy);
        }
        void OpenCampaignWalletFor(int reviewedPrice) => OpenCampaignWallet(reviewedPrice);
        void BuyCampaignCollection(int reviewedPrice) => BuyCampaign(null, reviewedPrice);
        void CloseWallet(Button opener, MenuFocusGroup focus)
        {
            CloseDialog();
            // Returns focus to the control that opened the wallet, when one was given.
            if (opener != null) focus?.Focus(opener);
        }
        /// <summary>
        /// Builds either wallet card at column x from one layout: sparks picks the Sparks texts,
        /// otherwise the outfit and sticker texts.
        /// </summary>
        void AddWalletCard(RectTransform box, bool sparks, float x)
        {
            var card = Rect(sparks ? Text.Store.SparksPack : Text.Fox.Outfits, box, x, 166f, 428f, 278f);
            MenuArt.Panel(card, MenuArt.Inset, false).raycastTarget = false;
            CurrencyIcon(card, 24f, WardrobeRefreshAfterSeconds, sparks, 84f, true);
            Label(card, sparks ? Text.Store.SparksAmount : Text.Fox.Stickers, 126f, 34f, 274f, 42f, 32, Paper, true, TextAnchor.UpperLeft);
            Label(card, sparks ? Text.Store.SparksSubtitle : Text.Fox.OutfitsSubtitle, 126f, 80f, 274f, 28f, 16, Muted, false, TextAnchor.UpperLeft);
            Label(card, sparks ? Text.Fox.HandlePrice : Text.Fox.HandleAccessory, 24f, 130f, 380f, 90f, 20, Paper, false, TextAnchor.UpperLeft);
            Label(card, sparks ? Text.Store.Tops : Text.Store.Collection, 24f, 226f, 380f, 42f, 14, Muted, false, TextAnchor.UpperLeft);
        }
        void ReturnToShopItem(Oddment item) => ShowShopItem(item, null, null);
        void EditTopUp(Oddment item, SparksQuote quote, int amount, bool attest) => EditTopUpAmount(item, quote, amount, attest);
        /// <summary>
        /// Lays out a 38-unit-high row with a currency row, a muted title and the value formatted
        /// with the invariant number format.
        /// </summary>
        void AddQuoteAmount(RectTransform comparison, string title, long value)
        {
            var amountRect = Rect(title, comparison, 0f, 0f, 0f, 38f);
            CurrencyRow(amountRect, WatchResultSeconds).childAlignment = TextAnchor.MiddleLeft;
            Label(amountRect, title, 0f, 0f, 0f, 38f, 17, Muted, false, TextAnchor.MiddleLeft);
            CurrencyAmount(Rect(Text.Store.AmountRow, amountRect, 0f, 0f, 0f, 38f), true, value.ToString(Text.Terms.InvariantNumber), 24, Paper, null, false, 0f);
        }
        static void OpenQuoteTerms(SparksQuote quote) => Application.OpenURL(quote.legalUrl);
        void CheckoutSparks(Oddment item, SparksQuote quote, int amount, bool attest) => StartSparksCheckout(item, quote, amount, attest);
        void ReviewPreviousTopUp(Oddment item, SparksQuote quote, int previous, bool attest) => ShowTopUpReview(item, quote, previous, attest);
        /// <summary>
        /// Disables the review button and dims it to 0.45 alpha while the entered amount is
        /// invalid, and clears focus if it was on that button. An invalid amount shows the allowed
        /// range from minSparks to maxSparks.
        /// </summary>
        void UpdateTopUpSummary(MenuKeyboardInput field, SparksQuote quote, UnityEngine.UI.Text summary, Button review, CanvasGroup reviewAppearance)
        {
            var valid = ShopCheckout.TryTopUpAmount(field.text, quote, out var sparks);
            summary.text = valid
                ? Text.TopUp.AmountPrefix + sparks.ToString(Text.Terms.InvariantNumber) + Text.TopUp.AmountSuffix
                : Text.TopUp.RangePrefix + quote.minSparks.ToString(Text.Terms.InvariantNumber) + Text.TopUp.RangeJoin + quote.maxSparks.ToString(Text.Terms.InvariantNumber) + Text.Terms.Closing;
            if (review != null)
            {
                review.interactable = valid;
                reviewAppearance.alpha = valid ? 1f : 0.45f;
                if (!valid && dialogFocus.Current == review) dialogFocus.Clear();
            }
        }
        void ReviewTopUp(Oddment item, SparksQuote quote, MenuKeyboardInput field, bool attest)
        {
            // Re-validates the text, so a review only opens for an amount TryTopUpAmount accepts.
            if (ShopCheckout.TryTopUpAmount(field.text, quote, out var sparks))
                ShowTopUpReview(item, quote, sparks, attest);
        }
        /// <summary>
        /// Replaces the current selection, which may be empty, with value, and rejects the edit if
        /// the result would exceed characterLimit. With text "120", selection 1..2 and value "55",
        /// the new length is 3 - 1 + 2 = 4, so the text becomes "1550" and the caret moves to 3.
        /// </summary>
        static void TypeTopUp(MenuKeyboardInput field, string value)
        {
            var start = Mathf.Min(field.selectionAnchorPosition, field.selectionFocusPosition);
            var end = Mathf.Max(field.selectionAnchorPosition, field.selectionFocusPosition);
            if (field.text.Length - (end - start) + value.Length > field.characterLimit) return;
            field.text = field.text.Remove(start, end - start).Insert(start, value);
            field.caretPosition = start + value.Length;
        }
        static void ClearTopUp(MenuKeyboardInput field)
        {
            field.text = Text.Terms.Empty;
            field.caretPosition = 0;
        }
        static void TypeTopUpExtra(MenuKeyboardInput field) => TypeTopUp(field, Text.TopUp.ExtraDigits);
        static void EraseTopUp(MenuKeyboardInput field)
        {
            // With a selection, erasing deletes it by typing an empty string. Otherwise it removes
            // the character before the caret, and at caret 0 it does nothing.
            if (field.selectionAnchorPosition != field.selectionFocusPosition)
            {
                TypeTopUp(field, Text.Terms.Empty);
                return;
            }
            var caret = field.caretPosition;
            if (caret > 0)
            {
                field.text = field.text.Remove(caret - 1, 1);
                field.caretPosition = caret - 1;
            }
        }
        void RebuildShopItem(Oddment item)
        {
            // Rebuilds the oddment data before reopening the item, so the item view reflects the
            // rebuilt state.
            BuildOddments();
            ShowShopItem(item, null, null);
        }
        void OpenWalletFor(Oddment item) => OpenShopWallet(item);
        static void RunIfAllowed(bool allowed, Action action)
        {
            // Runs the action only when allowed is true.
            if (allowed) action();
        }
        void ReopenShopItem(Oddment item, string notice, Quaternion? rotation) => ShowShopItem(item, notice, rotation);
        void CompleteShopItemFree(Oddment item) => OfferOddment(item, false);
        void CompleteShopItemWithSparks(Oddment item)
        {
            // Sets the shop currency to sparks before offering the item as a sparks purchase.
            shopCurrency = Text.Store.SparksCurrency;
            OfferOddment(item, true);
        }
    }
}
