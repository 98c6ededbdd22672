/*
 * Runs the menu's background server work: loading the gift list, checking the public and
 * per-account release feeds, buying or equipping shop items, equipping outfits, and polling a
 * wallet order until it settles. Each operation has a busy flag (checkingGifts, checkingRelease,
 * shopOperationWorking, walletChecking) that stops a second run from starting while one is in
 * flight. Before an await or yield, each operation captures a marker: the account revision, the
 * login context, or a generation counter. A late result that no longer matches that marker, or
 * that arrives after Unity has destroyed the menu, is dropped. Results are written to shared
 * fields and then repainted through ShowShopItem or RefreshReleaseMenu, or flagged through
 * giftRefreshPending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using PlayFab;
using PlayFab.CloudScriptModels;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Loads the player's gifts at most one at a time. If the list fails to load, playerGifts
        /// keeps its previous contents and only the error text changes.
        /// </summary>
        private async void CheckGifts()
        {
            if (checkingGifts)
                return;
            // The revision is captured before the await so that a reply for an account that has
            // since been replaced can be recognised and ignored.
            var requestRevision = PlayFabAccount.Instance.Revision;
            checkingGifts = true;
            // The next check time is set before the request, so a poller does not restart it
            // immediately even if the request throws.
            nextGiftCheck = Time.realtimeSinceStartup + SkinRowHeight;
            try
            {
                var gifts = await PlayerGifts.List();
                // After an await the MonoBehaviour may have been destroyed, and Unity's overloaded
                // == reports a destroyed object as null.
                if (this == null || requestRevision != PlayFabAccount.Instance.Revision)
                    return;
                playerGifts = gifts;
                giftsLoaded = true;
                giftError = null;
                // The flag asks the UI to rebuild later rather than touching widgets from this
                // continuation.
                giftRefreshPending = true;
            }
            catch (Exception)
            {
                if (this != null && requestRevision == PlayFabAccount.Instance.Revision)
                {
                    giftError = IosStrings.GiftsLoadError;
                    giftRefreshPending = true;
                }
            }
            finally
            {
                if (this != null && requestRevision == PlayFabAccount.Instance.Revision)
                    checkingGifts = false;
            }
        }

        /// <summary>
        /// Coroutine that fetches the public release feed and then, for a signed-in player, the
        /// private feed using the session ticket. publicOk starts false and is set only on a parsed
        /// success. privateOk starts true, so a player with no account id does not count as a
        /// failure. The long 300-second interval is used only when both checks succeed; otherwise
        /// the shorter retry time set at the start stays in place.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007", Justification = "The menu owns this one-shot HTTP request and disposes it after timeout, error, or success.")]
        private IEnumerator CheckReleaseUpdate()
        {
            checkingRelease = true;
            nextReleaseCheck = Time.realtimeSinceStartup + SkinRowHeight;
            var publicOk = false;
            var privateOk = true;
            var account = PlayFabAccount.Instance.PlayerId;
            var context = PlayFabAccount.Instance.Context;
            try
            {
                using (var request = UnityWebRequest.Get(Server.BaseUrl + Server.ReleaseFeedRoute))
                {
                    request.timeout = 8;
                    yield return request.SendWebRequest();
                    // && short-circuits, so the body of a failed request is never handed to
                    // Receive.
                    publicOk = request.result == UnityWebRequest.Result.Success
                        && releaseUpdate.Receive(request.downloadHandler.text, InstalledUpdateVersion);
                }
                // Never apply a file fetched with an older ticket to a newly selected identity.
                if (!String.IsNullOrEmpty(account) && PlayFabAccount.Instance.Context == context)
                {
                    using (var request = PrivateRequest(IosStrings.ReleaseUpdateUrl, null, context.ClientSessionTicket))
                    {
                        yield return request.SendWebRequest();
                        // Sign-in can change while the request is on the wire, so the context and
                        // the feed's account are checked again before the reply is accepted.
                        privateOk = PlayFabAccount.Instance.Context == context && privateUpdate.Account == account
                            && request.result == UnityWebRequest.Result.Success
                            && privateUpdate.Receive(request.downloadHandler.text, Application.version, Application.platform == RuntimePlatform.WindowsPlayer);
                    }
                }
                // For example, if both feeds succeed at realtime 100 s, the next automatic check
                // moves to 400 s.
                if (publicOk && privateOk)
                    nextReleaseCheck = Time.realtimeSinceStartup + 300f;
                // The status is chosen in priority order. A public failure shows as offline or
                // failed, depending on reachability. Next comes a private failure, then the
                // public-return wording, then any available prepared, private or public update,
                // and finally the current-version text.
                if (manualUpdateCheck)
                    updateCheckStatus = !publicOk
                        ? Application.internetReachability == NetworkReachability.NotReachable ? IosStrings.CheckOffline : IosStrings.CheckFailed
                        : !privateOk
                        ? IosStrings.PrivateCheckFailed
                        : PublicReturnVisible
                        ? releaseUpdate.Latest == null ? IosStrings.PublicReleaseCurrent : IosStrings.PublicReleaseAvailable
                        : preparedUpdate.Available != null || privateUpdate.Available != null || releaseUpdate.Available != null
                        ? IosStrings.PreparedUpdateReturn
                        : IosStrings.CurrentRelease + InstalledUpdateVersion + IosStrings.UpdateRequestHint;
            }
            finally
            {
                // This is cleared after both requests finish or after an exception, so later
                // checks are not blocked.
                checkingRelease = false;
                if (manualUpdateCheck)
                {
                    // A manual check marks all three feeds as notified, then repaints the release
                    // menu only if Settings is still showing with no dialog on top.
                    manualUpdateCheck = false;
                    releaseUpdate.Notified();
                    privateUpdate.Notified();
                    preparedUpdate.Notified();
                    if (this != null && IsOpen && Page == MenuPage.Settings && !DialogOpen)
                        RefreshReleaseMenu();
                }
            }
        }

        /// <summary>
        /// Shows a progress message and disables the dialog's buttons. It then buys the item if
        /// asked, through the currency-aware overload when the store is a PlayFabShopInventory.
        /// After that it equips the item if it is owned. The message shown last comes from the last
        /// step that ran.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007", Justification = "The menu dialog owns this one-shot database request and its lifetime is bounded by the reusable surface.")]
        private async void OfferOddment(Oddment item, bool purchase)
        {
            var inventory = OddmentStore.Current;
            // A reply cannot be cancelled once its database request is in flight, and the same
            // item has one authoritative state. Refuse the second click rather than letting two
            // responses race through the shared return path.
            if (shopOperationWorking || inventory.Busy)
                return;
            // Set before any await so that a second click is rejected by the guard above.
            shopOperationWorking = true;
            ShowShopItem(item, purchase
                ? shopCurrency == IosStrings.NitroCash ? IosStrings.Buying : IosStrings.Ordering
                : IosStrings.Equipping, null);
            dialogWorking = true;
            foreach (var control in dialogSurface.GetComponentsInChildren<Button>())
                control.interactable = false;
            string feedback;
            try
            {
                // A plain equip skips the purchase step and starts from the Unchanged text.
                var refresh = purchase
                    ? await (inventory is PlayFabShopInventory currency
                        ? currency.PurchaseAsync(item.id, shopCurrency)
                        : inventory.PurchaseAsync(item.id))
                    : IosStrings.Unchanged;
                // A NitroCash purchase shows only the purchase result. For example, buying with
                // another currency leaves the item owned, so it is equipped and the equip result
                // replaces the purchase message.
                if (inventory.Owns(item.id) && (!purchase || shopCurrency != IosStrings.NitroCash))
                    refresh = await inventory.EquipAsync(item.id, WholeShopOutfit(item));
                feedback = refresh;
            }
            catch (Exception)
            {
                // Any exception from purchase or equip is reduced to one generic shop failure
                // message.
                feedback = IosStrings.ShopFailed;
            }
            finally
            {
                shopOperationWorking = false;
                // Both flags are cleared before checking whether the menu is still open, so a menu
                // that closed mid-request is not left locked.
                dialogWorking = false;
            }
            // After the list is rebuilt, the item shows Previewing if it, or its whole outfit set,
            // is now equipped; otherwise it shows the returned feedback.
            if (this != null && IsOpen && Page == MenuPage.Oddments)
            {
                BuildOddments();
                ShowShopItem(item,
                    (WholeShopOutfit(item) ? WardrobeSets.FullyEquipped(item, inventory.Profile.equipped) : inventory.Equipped(item.id)) ? IosStrings.Previewing : feedback, null);
            }
        }

        /// <summary>
        /// Equips the outfit and shows the result only if the menu is still on the Oddments page
        /// when the reply arrives.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007", Justification = "The menu dialog owns this one-shot database request and disposes it every path.")]
        private async void EquipCampaignOutfit(Oddment outfit)
        {
            var result = await OddmentStore.Current.EquipAsync(outfit.id, true);
            // A database response arrives after the await and can outlive this menu instance.
            if (this != null && IsOpen && Page == MenuPage.Oddments)
                ShowCampaignOutfit(outfit, result);
        }

        /// <summary>
        /// First unequips every equipped body-outfit, sock or shoe item, skipping unknown ids and
        /// the None entry, then equips the costume. The equipped list is copied with ToArray
        /// because unequipping changes it during the loop. If an item is still equipped after its
        /// unequip call, that result is returned and the costume is not equipped.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007", Justification = "Local testing equip is transient and owns only its database request.")]
        private async Task<string> EquipBodyReplacement(Oddment costume)
        {
            // The collection model keys body wardrobe by slot, so a costume cannot be equipped
            // beside its outfit.
            foreach (var id in collectionInventory.Profile.equipped.ToArray())
            {
                var old = collectionInventory.Find(id);
                if (old == null || old.id == IosStrings.None ||
                    (old.slot != IosStrings.BodyOutfitSlot && old.slot != IosStrings.SocksSlot && old.slot != IosStrings.ShoeSlot))
                    continue;
                var result = await collectionInventory.UnequipAsync(id, false);
                if (collectionInventory.Equipped(id))
                    return result;
            }
            return await collectionInventory.EquipAsync(costume.id, false);
        }

        /// <summary>
        /// Polls the wallet order's status up to 8 times, 2.5 s apart, within a 25-second window.
        /// For example, 7 waits of 2.5 s give 17.5 s plus request time, and slow requests hit the
        /// 25 s deadline sooner. A 404 counts as not yet known and polling continues. Any other
        /// error ends the check with Connecting, or with SyncDelayed once payment was seen.
        /// </summary>
        private async void CheckOddment(Oddment item)
        {
            if (!HasWalletOrder || walletChecking || shopOperationWorking)
                return;
            walletReturnItem = item;
            // Incrementing the generation invalidates any earlier check that is still awaiting,
            // because its Current test now fails.
            var generation = ++walletRefreshGeneration;
            var orderId = walletOrderId;
            walletChecking = true;
            // A payment confirmed by an earlier check starts at Confirming rather than Payment.
            walletState = walletPaymentConfirmed ? SparksPaymentState.Confirming : SparksPaymentState.Payment;
            ShowShopItem(item, null, null);
            var loadTargetAt = Time.realtimeSinceStartupAsDouble + 25d;
            try
            {
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    SparksReceipt receipt = null;
                    // A status request still on the wire when the prompt closes may return later;
                    // its generation is discarded and cannot repaint a replacement purchase.
                    try { receipt = await ShopCheckout.Request<SparksReceipt>(IosStrings.OrderStatusUrl, new SparksReceipt { orderId = orderId }); }
                    catch (SparksRequestException exception) when (exception.StatusCode == 404) { }
                    catch (Exception) { if (Current(generation)) WaitingFor(walletPaymentConfirmed ? SparksPaymentState.SyncDelayed : SparksPaymentState.Connecting); return; }
                    if (!Current(generation)) return;
                    // Only this order can mutate the purchase it belongs to.
                    if (receipt != null && receipt.orderId == orderId)
                    {
                        var state = ShopCheckout.PaymentState(receipt.status);
                        // Syncing and Confirming both mean the payment was accepted. The flag
                        // survives this check and selects the SyncDelayed fallback.
                        if (state == SparksPaymentState.Syncing || state == SparksPaymentState.Confirming)
                            walletPaymentConfirmed = true;
                        if (state == SparksPaymentState.Syncing)
                        {
                            WaitingFor(state);
                            // Waits in 100 ms steps for any inventory load already running. It
                            // shares the 25-second deadline with the polling loop.
                            while (PlayFabShopInventory.Instance.Busy)
                            {
                                if (Time.realtimeSinceStartupAsDouble >= loadTargetAt)
                                {
                                    WaitingFor(SparksPaymentState.SyncDelayed);
                                    return;
                                }
                                await Task.Delay(100);
                                if (!Current(generation)) return;
                            }
                            await PlayFabShopInventory.Instance.RefreshAsync();
                            if (!Current(generation)) return;
                            if (OddmentStore.Current.Error != null)
                            {
                                WaitingFor(SparksPaymentState.SyncDelayed);
                                return;
                            }
                            // The saved request key is deleted only after the inventory has
                            // refreshed without error.
                            if (!string.IsNullOrEmpty(walletRequestKey))
                            {
                                PlayerPrefs.DeleteKey(walletRequestKey);
                                PlayerPrefs.Save();
                            }
                            WaitingFor(SparksPaymentState.Ready);
                            return;
                        }
                        // Review and Reversed end polling. A reversal first refreshes the
                        // inventory and, on success, deletes the saved request key.
                        if (state == SparksPaymentState.Review || state == SparksPaymentState.Reversed)
                        {
                            if (state == SparksPaymentState.Reversed)
                            {
                                WaitingFor(SparksPaymentState.Review);
                                if (PlayFabShopInventory.Instance.Busy)
                                    return;
                                await PlayFabShopInventory.Instance.RefreshAsync();
                                if (OddmentStore.Current.Error != null)
                                    return;
                            }
                            if (!Current(generation)) return;
                            if (state == SparksPaymentState.Reversed && !string.IsNullOrEmpty(walletRequestKey))
                            {
                                PlayerPrefs.DeleteKey(walletRequestKey);
                                PlayerPrefs.Save();
                            }
                            WaitingFor(state);
                            return;
                        }
                        // Payment acceptance can be reported before the seller has applied its
                        // entitlement. Keep polling rather than claiming success early.
                        if (state == SparksPaymentState.Confirming && walletState != state)
                            WaitingFor(state);
                    }
                    // The deadline is also checked after each attempt, so a slow reply can end
                    // polling before all 8 attempts.
                    if (Time.realtimeSinceStartupAsDouble >= loadTargetAt)
                        break;
                    // There is no wait after the final attempt.
                    if (attempt < 7)
                        await Task.Delay(2500);
                    if (!Current(generation)) return;
                }
                // Reaching here means no final state arrived. The outcome is SyncDelayed if
                // payment was confirmed, otherwise Delayed.
                WaitingFor(walletPaymentConfirmed ? SparksPaymentState.SyncDelayed : SparksPaymentState.Delayed);
            }
            finally
            {
                // Only the newest check clears the busy flag and repaints, so a superseded check
                // leaves the state to the one that replaced it.
                if (generation == walletRefreshGeneration)
                {
                    walletChecking = false;
                    // Ensure an open page always leaves its progress state.
                    if (ShopCheckout.Loading(walletState))
                        walletState = walletPaymentConfirmed ? SparksPaymentState.SyncDelayed : SparksPaymentState.Delayed;
                    if (this != null && HasWalletOrder && IsOpen && Page == walletPage &&
                        (item != null ? shownShopItem == item : walletSheetActive))
                        ShowShopItem(item, null, null);
                }
            }

            // A later check, or another order, supersedes this one.
            bool Current(int checkGeneration) => this != null && checkGeneration == walletRefreshGeneration && walletOrderId == orderId;

            // Records the state and repaints only while the wallet page still shows this item, or
            // shows the wallet sheet when no item was given.
            void WaitingFor(SparksPaymentState state)
            {
                walletState = state;
                if (IsOpen && Page == walletPage && (item != null ? shownShopItem == item : walletSheetActive))
                    ShowShopItem(item, null, null);
            }
        }
    }
}
