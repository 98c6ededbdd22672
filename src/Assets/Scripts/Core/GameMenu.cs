/*
 * Async menu handlers start a remote or long-running operation, set a busy flag and status text,
 * rebuild the page, and apply the result when the await finishes. Most handlers first capture
 * PlayFabAccount.Instance.Revision or Context. After the await they check that value again, along
 * with `this != null` (Unity's check for a destroyed component), IsOpen and the current Page, so a
 * reply that comes back late is dropped once the player has signed out or moved to another page.
 * PlayReplay is a coroutine that closes the menu while a trial replay plays and reopens the right
 * page when it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        private async void AbortGift(PlayerGift gift, Text status)
        {
            // The revision changes when the signed-in account changes, so comparing it after the
            // await keeps a late reply from marking another account's gift.
            int revision = PlayFabAccount.Instance.Revision;
            try
            {
                await PlayerGifts.Read(gift.id);
                if (this != null && revision == PlayFabAccount.Instance.Revision)
                {
                    // The gift is marked read locally in Unix milliseconds, and giftRefreshPending
                    // asks for the gift list to be reloaded later instead of straight away.
                    gift.readAt = DateTimeOffset.UtcNow
                        .ToUnixTimeMilliseconds();
                    giftRefreshPending = true;
                }
            }
            catch (Exception)
            {
                // The failure text appears only if the caller's status label still exists; status
                // may be null.
                if (this != null && revision == PlayFabAccount.Instance.Revision && status != null)
                    status.text = Game.Text.GiftFailed();
            }
        }
        private async void SaveConfigurationPublish()
        {
            if (!PlayerAccess.CanTune(world) || configurationBusy) return;
            // State is set before the page is shown so the first build shows the reading message
            // and keeps Selection at the top entry.
            configurationBusy = true;
            configurationReviewed = false;
            configurationRetry = null;
            Selection = 0;
            configurationMessage = Game.Text.ConfigurationReading();
            // Either path rebuilds the page, so the reading message shows even when the release
            // page is already open.
            if (Page != MenuPage.ConfigurationRelease)
                Navigate(MenuPage.ConfigurationRelease);
            else BuildPage();
            int account = PlayFabAccount.Instance.Revision;
            try
            {
                var scheme = Ruleset.SchemeOf(world.tuning);
                // A false refresh becomes an IOException, so the catch block shows
                // ConfigurationChanged as the page message.
                if (!await GameConfiguration.Refresh(scheme))
                    throw new IOException(Game.Text.ConfigurationChanged());
                var history = await GameConfiguration.Request<ConfigurationHistory>("torrinex.configuration.publish",
                    new ConfigurationPublish(), scheme);
                // Returning here still runs the finally block, which clears configurationBusy.
                if (this == null || account != PlayFabAccount.Instance.Revision ||
                    !PlayerAccess.CanTune(world)) return;
                // A null release list becomes an empty array, and a release that fails Validate
                // ends in the catch block.
                configurationHistory = history.releases ?? Array.Empty<ConfigurationRelease>();
                foreach (var release in configurationHistory)
                    GameConfiguration.Validate(release);
                var current = GameConfiguration.CurrentFor(scheme);
                configurationBase = current.version;
                configurationRevision = GameConfiguration.Revision(current);
                configurationNext = GameConfiguration.NextVersion(current);
                // The draft combines world.tuning with the local wizard's follow setting and is
                // parsed straight away, so a bad draft is reported here.
                configurationDraft = GameConfiguration.Capture(world.tuning,
                    world.LocalWizard.view.Settings.follow);
                GameConfiguration.Parse(configurationDraft);
                // Example: base version 7 with the world on 7 gives the downloaded message, while
                // a world on 6 gives ReviewFirst.
                configurationReviewed = world.ConfigurationVersion == configurationBase;
                configurationMessage = configurationReviewed
                    ? string.Concat(Game.Text.ConfigurationDownloaded(), scheme.ToString(),
                        Game.Text.ConfigurationDownloadedEnd())
                    : Game.Text.ConfigurationReviewFirst();
            }
            catch (Exception reason)
            {
                configurationMessage = reason.Message;
            }
            finally
            {
                configurationBusy = false;
                // The page is rebuilt only while it is still the release page, so the player is
                // not pulled back to it.
                if (this != null && Page == MenuPage.ConfigurationRelease) BuildPage();
            }
        }
        private async void ReviewSound()
        {
            soundReviewNotice = null;
            if (Page != MenuPage.SoundReview)
                Navigate(MenuPage.SoundReview);
            // The draft review is skipped while a sound save is pending, but the page is still
            // rebuilt afterwards.
            if (!sound.SoundSavePending)
                await sound.ReviewSoundDraft();
            if (this != null && IsOpen && Page == MenuPage.SoundReview)
                BuildPage();
        }
        private async void SaveRules(ControlScheme scheme)
        {
            if (rulesetBusy || !PlayerAccess.IsAdmin) return;
            localScheme = scheme;
            Ruleset.Select(scheme);
            // Nothing reloads when the change is not applied now, the scheme matches the world's
            // tuning, or the game is networked or in an online room; the menu only goes back.
            if (!rulesetAppliesNow || scheme == Ruleset.SchemeOf(world.tuning) ||
                world.Networked || OnlineRoom.Active)
                { Back(); return; }
            rulesetBusy = true;
            BuildPage();
            // A failed refresh is ignored, so the reload below still goes ahead.
            try { await GameConfiguration.Refresh(scheme); }
            catch (Exception) { }
            if (this != null && world != null)
            {
                // The first history entry becomes the location to restore and the rest become its
                // parents. With three entries, that gives one location and two parents.
                var trail = history.ToArray();
                if (trail.Length != 0)
                    pendingMenuLocation = new SettingsTryContext
                    {
                        location = trail[0],
                        parents = trail.Skip(1).ToArray(),
                        scroll = Vector2.zero,
                        controllerColumn = bindingPad
                    };
                // Physics and settings are saved and the session fields are set before
                // Ruleset.Reload, so they are ready when the reload runs.
                world.Physics.Flush();
                world.LocalWizard.view.Settings.Save();
                SettingsHistory.Record(world, Game.Text.RulesChanged());
                CloudSettings.NotifyChanged();
                GameSession.SessionScheme = scheme; GameSession.SessionPlayers = world.SecondPlayer;
                // With a session the current trial resumes; otherwise the duel chamber is queued
                // and PendingHome is set.
                GameSession.PendingActivity = HasSession
                    ? world.Trials.Current : TrialChamber.DuelIndex; GameSession.PendingHome = !HasSession;
                Ruleset.Reload();
            }
        }
        private IEnumerator PlayReplay(TrialRun run, int id, System.Action back)
        {
            var previous = world.Trials.Current;
            var revision = trialBoardVersion;
            // The default back action returns to the trial board only if the board version, page,
            // current trial and replay preview are all unchanged.
            if (back == null)
                back = () => { if (this != null && trialBoardVersion == revision && Page == MenuPage.TrialReplay &&
                        world.Trials.Current == id && world.Trials.PreviewingReplay) ShowTrialBoard(); };
            world.Trials.OpenReplayCourt(id);
            // If the court did not switch to this run, the coroutine stops before closing the
            // menu.
            if (world.Trials.Current != id) yield break;
            // The page to come back to is kept unless it is the replay page itself, which uses
            // back instead.
            MenuPage? MenuForRun = Page == MenuPage.TrialReplay ? null : Page;
            Close();
            world.Trials.Presentation.PlayRun(run, () =>
            {
                // The replay is closed only if this run is still the one being previewed.
                if (world != null && world.Trials.Current == id &&
                    world.Trials.PreviewingReplay) world.Trials.CloseReplay();
                if (MenuForRun.HasValue)
                    Navigate(MenuForRun.Value);
                else { BuildPage(); SelectionChanged(); back(); }
                void restore()
                {
                    if (this == null || trialBoardVersion != revision || Page != MenuPage.Trials) return;
                    if (previous == id) ShowTrialBoard(); else BuildPage();
                }
                // restore runs after TextEntryRefreshDelay and does nothing if the board version
                // or page has changed in the meantime.
                StartCoroutine(After(TextEntryRefreshDelay, restore));
            });
        }
        private async Task Settle()
        {
            int revision = PlayFabAccount.Instance.Revision;
            // The refresh starts before the yield, so it runs while this method gives up the
            // current frame.
            var refresh = PlayFabCareer.Instance.RefreshAsync();
            await Task.Yield();
            await refresh;
            if (this != null && revision == PlayFabAccount.Instance.Revision &&
                IsOpen && Page == MenuPage.Career && !DialogOpen)
                BuildPage();
        }
        private async void Submit(Func<Task<string>> operation)
        {
            if (accountWorking || PlayFabAccount.Instance.Busy) return;
            accountWorking = true; accountNotice = Game.Text.PlayerLinkWorking(); BuildPage();
            try
            { accountNotice = await operation(); if (PlayFabAccount.Instance.SignedIn) accountPassword = Game.Text.Empty(); }
            catch (Exception) { accountNotice = Game.Text.PlayerLinkUnavailable(); }
            finally { accountWorking = false; }
            // The rebuild happens after finally, so the page shows accountWorking as false.
            if (this != null && IsOpen && AccountPage) BuildPage();
        }
        private async void SubmitCollection(Func<Task<string>> operation)
        {
            if (collectionWorking || OddmentStore.Current.Busy) return;
            collectionWorking = true; collectionNotice = Game.Text.CollectionWorking(); TickCollection();
            // The store is captured so a reply that arrives after OddmentStore.Current has been
            // replaced does not rebuild the collection.
            IShopInventory store = OddmentStore.Current;
            try
            { collectionNotice = await operation(); }
            catch (Exception) { collectionNotice = Game.Text.CollectionUnavailable(); }
            finally { collectionWorking = false; }
            if (this != null && IsOpen && Page == MenuPage.Collection && store == OddmentStore.Current)
                { collectionShowSaved = false; BuildCollection(); }
        }
        private async void Locate()
        {
            if (overviewLoading || !PlayerAccess.IsAdmin) return;
            overviewLoading = true;
            overviewContext = PlayFabAccount.Instance.Context;
            // The context is compared by reference, so any sign-in that gives a new Context object
            // invalidates this request.
            object requestedContext = overviewContext;
            // The next poll is scheduled before the request, so a slow reply does not trigger
            // repeated polls.
            nextOverviewPoll = Time.unscaledTime + WardrobeRefreshAfterSeconds;
            if (IsOpen && Page == MenuPage.PlayerOverview) BuildPage();
            try
            {
                var overview = await CommunitySocial.Read<CommunitySocial.Overview>(
                    Game.Text.PlayerLocationModeration(),
                    null);
                // A stale or unauthorised reply returns here, but finally still clears
                // overviewLoading and rebuilds.
                if (requestedContext != (object)PlayFabAccount.Instance.Context || !PlayerAccess.IsAdmin) return;
                playerOverview = overview;
                overviewReceivedAt = Time.realtimeSinceStartupAsDouble;
                overviewError = Game.Text.Empty();
            }
            catch (Exception reason)
            {
                // A failure is recorded only for the context that asked, which clears any earlier
                // overview.
                if (requestedContext == (object)PlayFabAccount.Instance.Context)
                {
                    playerOverview = null;
                    overviewError = reason.Message;
                }
            }
            finally
            {
                overviewLoading = false;
                if (IsOpen && Page == MenuPage.PlayerOverview) BuildPage();
            }
        }
        private async void RunShopOperation(Func<Task<string>> operation)
        {
            if (OddmentStore.Current.Busy || shopOperationWorking) return;
            shopOperationWorking = true;
            TickWardrobeLoading(shopSurface, true);
            if (shopMessage != null) shopMessage.text = Game.Text.ShopWorking();
            string notice;
            try { notice = await operation(); }
            catch (Exception) { notice = Game.Text.PlayerLinkUnavailable(); }
            finally { shopOperationWorking = false; }
            if (this != null && IsOpen && Page == MenuPage.Oddments)
                { BuildOddments(); shopMessage.text = notice; }
        }
        private async void SaveSound()
        {
            soundReviewNotice = null;
            // soundReviewNotice is cleared before the save, so a notice left from an earlier
            // review is not shown once the page rebuilds.
            await sound.SaveAllSoundDraft();
            if (this != null && IsOpen && Page == MenuPage.SoundReview)
                BuildPage();
        }
    }
}
