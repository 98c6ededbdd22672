/*
 * Async loaders and actions for the menu's pages: equipping outfit sets, the casting reveal,
 * trial-run reindexing, several leaderboards, ranked history paging, sound reloads and friend
 * invites. Most loaders share one pattern. Each sets a loading flag, clears the page's error and
 * rebuilds the page so the loading state shows, then awaits the remote call. A result is dropped
 * when the component was destroyed, the account revision changed, or a newer request or mode
 * replaced it. A finally block then clears the flag and rebuilds only if that page is still
 * showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// A set holding any set piece is equipped through its first set piece alone, with the flag
        /// true. Otherwise each piece not yet equipped is equipped in order with the flag false,
        /// and the loop stops at the first piece still unequipped, returning that call's message.
        /// An empty array falls through to set[0] and throws IndexOutOfRangeException.
        /// </summary>
        async Task<string> equipSet(Oddment[] set)
        {
            if (set.Any(WardrobeSets.IsSetPiece))
                return await collectionInventory.EquipAsync(set.First(WardrobeSets.IsSetPiece).id, true);
            foreach (Oddment piece in set)
            {
                if (collectionInventory.Equipped(piece.id)) continue;
                string result = await collectionInventory.EquipAsync(piece.id, false);
                if (!collectionInventory.Equipped(piece.id)) return result;
            }
            return "" + set[0].collection + "";
        }

        async void revealCasting()
        {
            // Re-entry guard: a second call while a reveal is awaiting returns at once.
            if (castingReceiving) return;
            Syrinoring casting = Syrinoring.Instance;
            // The selection id and visit revision are captured so the state after the await can be
            // compared against the state at the start.
            string selectedId = casting.Selected?.id;
            int visit = castingVisitRevision;
            castingReceiving = true;
            castingCeremony = true;
            castingHall?.Skip();
            CastPreview(casting.SelectedItem, false);
            // The matching buttons are disabled for the whole reveal so the player cannot act on
            // the selection while it changes.
            foreach (Button button in castingSurface.GetComponentsInChildren<Button>()
                .Where(b => b.name == "" || b.name == "" || b.name == ""))
            {
                button.interactable = false;
                if (button.name != "") button.GetComponentInChildren<Text>().text = "";
            }
            await casting.Reveal();
            // Unity's overloaded == makes this == null true once the component is destroyed.
            // Leaving the page, a new visit, or a replaced Syrinoring singleton also ends the
            // method here, before the flags are touched.
            if (this == null || !IsOpen || Page != MenuPage.Syrinoring || visit != castingVisitRevision
                || !ReferenceEquals(casting, Syrinoring.Instance)) return;
            castingReceiving = castingCeremony = false;
            // The page is rebuilt only if the selection is the same one the reveal started with.
            if (casting.Selected?.id == selectedId) BuildSyrinoring();
        }

        async void trialRunsReindex(List<string> paths)
        {
            trialRunsIndexing = true;
            // Paths are marked as tried before indexing starts, so they count as attempted even
            // when indexing throws.
            trialRunsTried.UnionWith(paths);
            try
            {
                // Indexing runs on the thread pool, off the main thread; a failure is logged as a
                // warning and not rethrown.
                try { await Task.Run(() => { foreach (string path in paths) TrialRunIndex.Index(path); }); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[SkyRingHistory] Index failed: " + e.Message); }
            }
            finally
            {
                // Reveal even when a save's stage can no longer load (a deleted sandbox has nothing
                // to carve)
                if (this != null && IsOpen && (Page == MenuPage.TrialBestRuns || Page == MenuPage.TrialHistory)
                    && !DialogOpen)
                {
                    // The flag is cleared before BuildPage so the rebuilt page sees indexing as
                    // finished.
                    trialRunsIndexing = false;
                    BuildPage();
                }
                trialRunsIndexing = false;
            }
        }

        async void loadLeaderboard()
        {
            if (loadingLeaderboard) return;
            // The account revision is captured so a response that arrives after a sign-in change
            // can be recognised and dropped.
            int signedInAt = PlayFabAccount.Instance.Revision;
            loadingLeaderboard = true;
            leaderboardError = null;
            if (Page == MenuPage.Leaderboard) BuildPage();
            try
            {
                string mode = leaderboardMode;
                RankedBoard board = await RankedMatch.Leaderboard(mode);
                // Switching leaderboardMode while awaiting discards the board, so one mode's
                // standings never show under another mode's tab.
                if (this == null || signedInAt != PlayFabAccount.Instance.Revision || mode != leaderboardMode) return;
                leaderboard = board;
                leaderboardRevision = signedInAt;
            }
            catch (Exception)
            {
                // The error text depends on sign-in state, since a signed-out player cannot load
                // standings at all.
                if (this != null)
                    leaderboardError = PlayFabAccount.Instance.SignedIn
                        ? "Couldn't reach the skyring servers."
                        : "Open the leaderboard while signed in to see the standings.";
            }
            finally
            {
                if (this != null)
                {
                    loadingLeaderboard = false;
                    if (Page == MenuPage.Leaderboard && !DialogOpen) BuildPage();
                }
            }
        }

        async void loadMmrHistory()
        {
            // A request can arrive after the tab has switched or the player has navigated on; the
            // newest request is the only one allowed to publish
            int request = ++mmrHistoryRequest;
            int signedInAt = PlayFabAccount.Instance.Revision;
            // A changed account resets the cursor stack to a single 0, so paging starts over from
            // the first page.
            if (mmrHistoryAccount != signedInAt)
            {
                mmrHistoryAccount = signedInAt;
                mmrHistoryCursors.Clear();
                mmrHistoryCursors.Add(0);
            }
            string mode = leaderboardMode;
            // The last cursor on the stack is the page to fetch.
            int cursor = mmrHistoryCursors[mmrHistoryCursors.Count - 1];
            // The generation is sent with the request and replaced by the one in the response, so
            // the next page is asked for against the same generation.
            int generation = mmrHistoryGeneration;
            loadingMmrHistory = true;
            mmrHistoryError = null;
            // Clearing the old page keeps stale rows off screen while the new page loads.
            mmrHistory = null;
            if (Page == MenuPage.MmrHistory) BuildPage();
            try
            {
                RankedHistory page = await RankedMatch.History(mode, cursor, generation);
                if (this == null || request != mmrHistoryRequest || signedInAt != PlayFabAccount.Instance.Revision) return;
                mmrHistory = page;
                mmrHistoryRevision = signedInAt;
                mmrHistoryGeneration = page.generation;
            }
            catch (Exception)
            {
                if (this != null && request == mmrHistoryRequest && signedInAt == PlayFabAccount.Instance.Revision)
                    mmrHistoryError = "Couldn't reach the skyring servers.";
            }
            finally
            {
                // Only the newest request clears the spinner. For example, with requests 1 and 2
                // in flight, request 1 finishing sees 1 != 2 and leaves loadingMmrHistory true for
                // request 2.
                if (this != null && request == mmrHistoryRequest)
                {
                    loadingMmrHistory = false;
                    if (Page == MenuPage.MmrHistory && !DialogOpen) BuildPage();
                }
            }
        }

        async void loadSkyLeaderboard()
        {
            // Superseded boards must not overwrite a newer one, and a late response must not leak
            // its spinner into a switch in progress
            int request = ++skyRequest;
            int signedInAt = PlayFabAccount.Instance.Revision;
            // The old board is cleared before the fetch, so the page shows the loading state
            // rather than the previous world's board.
            skyBoard = null;
            skyLoading = true;
            skyError = null;
            if (Page == MenuPage.SkyLeaderboard) BuildPage();
            try
            {
                TrialBoard board = await SkyRingLeaderboards.Board(world);
                if (request == skyRequest && signedInAt == PlayFabAccount.Instance.Revision)
                {
                    skyBoard = board;
                    skyRevision = signedInAt;
                }
            }
            catch (Exception)
            {
                if (request == skyRequest && signedInAt == PlayFabAccount.Instance.Revision)
                    skyError = "Couldn't reach the leaderboard.";
            }
            finally
            {
                if (this != null && request == skyRequest)
                {
                    skyLoading = false;
                    if (Page == MenuPage.SkyLeaderboard) BuildPage();
                }
            }
        }

        async void reloadSounds(bool draft)
        {
            // Only admins may reload, and not while a reload is already running.
            if (sound.SoundsBusy || !PlayerAccess.IsAdmin) return;
            // The reload is started before BuildPage so the page is built while the reload is in
            // progress, then rebuilt once it completes.
            Task reload = sound.ReloadSounds(draft, false);
            BuildPage();
            await reload;
            if (this != null && IsOpen && Page == MenuPage.SoundMixer) BuildPage();
        }

        async void loadTrialLeaderboard()
        {
            int request = ++trialBoardRequest;
            // The board id is captured at call time; the version is read directly from
            // trialBoardVersion.
            int id = trialBoardId;
            trialBoardLoading = true;
            trialBoardError = null;
            if (IsOpen && Page == MenuPage.TrialLeaderboard) BuildPage();
            try
            {
                TrialBoard board = await TrialLeaderboards.Board(world, id, trialBoardVersion);
                // A response from a superseded request is dropped silently, leaving the newer
                // request's board and flags alone.
                if (request == trialBoardRequest) trialBoard = board;
            }
            catch (Exception)
            {
                if (request == trialBoardRequest) trialBoardError = "Couldn't reach the leaderboard.";
            }
            finally
            {
                if (request == trialBoardRequest)
                {
                    trialBoardLoading = false;
                    if (this != null && IsOpen && Page == MenuPage.TrialLeaderboard) BuildPage();
                }
            }
        }

        async void loadTrialVersions()
        {
            if (trialVersionsLoading) return;
            int signedInAt = PlayFabAccount.Instance.Revision;
            trialVersionsLoading = true;
            trialVersionsError = null;
            // Task.Yield hands control back to the caller before the fetch starts.
            await Task.Yield();
            try
            {
                TrialVersionHistory history = await TrialLeaderboards.History(world);
                if (this == null || signedInAt != PlayFabAccount.Instance.Revision) return;
                trialVersions = history;
                // Only versions with at least one positive score are saved locally; trialVersions
                // in memory keeps the full history.
                TrialRecordSet.SaveVersions(new TrialVersionHistory
                {
                    versions = history.versions.Where(v => v.scores.Any(s => s > 0)).ToList()
                });
                world.Trials.RefreshVersionBests();
            }
            catch (Exception)
            {
                if (this != null && signedInAt == PlayFabAccount.Instance.Revision)
                    trialVersionsError = "Couldn't reach the leaderboard.";
            }
            finally
            {
                // The flag is cleared in every case here, because the guard at entry allows only
                // one fetch at a time.
                trialVersionsLoading = false;
                if (this != null && IsOpen)
                {
                    MenuPage page = Page;
                    // Each of the three trial pages shows version data, so the rebuild covers any
                    // of them.
                    if (page == MenuPage.Trials || page == MenuPage.TrialRanks || page == MenuPage.TrialHistory) BuildPage();
                }
            }
        }

        async Task inviteFriendAsync(PartyService.Friend friend)
        {
            string invite = await PartyService.Instance.InviteFriend(friend);
            // The tray is rebuilt after every invite attempt, whatever the result text.
            if (tray != null) BuildTray(false);
            // Only a sent invite, a permission refusal or an invite limit produces a party note;
            // any other result text is not shown.
            if (invite.StartsWith("Invite sent", StringComparison.Ordinal)
                || invite.Contains("do not have permission")
                || invite.Contains("too many invites")) PartyNote(invite, "");
        }
    }
}
