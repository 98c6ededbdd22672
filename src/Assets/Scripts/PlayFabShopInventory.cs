/*
 * Keeps the signed-in player's shop state by reconciling it from PlayFab: the merged item list,
 * both balances, owned and equipped items, current offers and the campaign. RefreshAsync runs
 * Load, which fetches offers from a cloud function and pages the economy inventory alongside saved
 * user data and other cloud refreshes. It then projects ownership and balances, checks the saved
 * look, retires a delivered purchase journal, and publishes everything at once before raising
 * Changed. PurchaseAsync writes a pending journal before calling the purchase function and reloads
 * afterwards. SaveLook applies a look locally, writes it to user data and rolls back on failure,
 * and every async path stops when account.Revision moves.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.CloudScriptModels;
using PlayFab.EconomyModels;
using UnityEngine;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>
    /// The only authority for shop ownership, balances, and optimistic
    /// wardrobe state. It deliberately does not fall back to mock mutation:
    /// a purchase either becomes an acknowledged entitlement or nothing changes.
    /// </summary>
    public sealed partial class PlayFabShopInventory : IShopInventory, IShopCampaignInventory
    {
        /// <summary>
        /// Single shared instance; the private constructor subscribes it to account changes, so
        /// state is wiped whenever the account revision moves.
        /// </summary>
        public static PlayFabShopInventory Instance { get; } = new PlayFabShopInventory();
        /// <summary>
        /// Built-in entries merged into Items after the online catalog, and used as the fallback
        /// lookup the ShopCatalog is given in the constructor.
        /// </summary>
        readonly Oddment[] catalogItems = SpecialEntitlements.Catalog();
        Oddment[] itemsCache;
        (object c, int rev, object ci, int cn, object ce, int en, bool dress, int inv) itemsKey;
        /// <summary>
        /// -1 means Items has never been built; the cache is reused only within the Unity frame
        /// stored here.
        /// </summary>
        int itemsFrame = -1;
        /// <summary>
        /// User-data key for the saved equipped list; Load reads it and SaveLook writes it, so
        /// renaming it loses every stored look.
        /// </summary>
        const string LookKey = "oddments.look.v1";
        public ShopCatalog Catalog { get; private set; }
        public Oddment[] Items => _items();
        /// <summary>
        /// The merged list is rebuilt at least once per frame even when the key is unchanged.
        /// Catalog items come before built-ins, and GroupBy keeps the first entry per id, so the
        /// catalog's version wins: a "hat" in both yields the catalog's "hat". Collectibles,
        /// castings and override casts are appended after that step and are not deduplicated
        /// against it; override casts are only filtered against SyrinorCloud items.
        /// </summary>
        Oddment[] _items()
        {
            var key = (
                (object)Catalog, Catalog?.Revision ?? 0,
                (object)(CollectibleCloud.Enabled ? CollectibleCloud.Profile.items : null),
                CollectibleCloud.Profile.items?.Length ?? 0,
                (object)(SyrinorCloud.Enabled ? SyrinorCloud.Items : null),
                SyrinorCloud.Items.Length,
                WardrobeOverride.Active, WardrobeOverride.Casts.Count);
            // Both conditions must hold: the same frame and an equal key.
            if (itemsCache != null && itemsFrame == Time.frameCount && key.Equals(itemsKey)) return itemsCache;
            itemsKey = key;
            itemsCache = (Catalog?.Items ?? Array.Empty<Oddment>())
                .Concat(catalogItems).GroupBy(i => i.id).Select(g => g.First())
                .Concat(CollectibleCloud.Enabled ? CollectibleCloud.Profile.items : Array.Empty<Oddment>())
                .Concat(SyrinorCloud.Enabled ? SyrinorCloud.Items : Array.Empty<Oddment>())
                .Concat(WardrobeOverride.Active
                    ? WardrobeOverride.Casts.Where(c => !SyrinorCloud.Items.Any(i => i.id == c.id))
                    : Array.Empty<Oddment>())
                .ToArray();
            itemsFrame = Time.frameCount;
            return itemsCache;
        }
        /// <summary>
        /// Starts empty with zero balance; Load and SaveLook replace the whole object, while
        /// ApplyCastingOwnership edits its lists in place.
        /// </summary>
        public OddmentProfile Profile { get; private set; } = new OddmentProfile { balance = 0 };
        public bool IsPreview => false;
        public ShopCampaign Campaign { get; private set; }
        /// <summary>
        /// Campaign timing uses the same estimated server clock as offer availability.
        /// </summary>
        public DateTimeOffset CampaignNow => ServerNow;

        /// <summary>
        /// True only when the id is one of the current campaign's outfits and the last
        /// reconciliation lists it as owned.
        /// </summary>
        public bool OwnsCampaignOutfit(string id)
            => Campaign?.outfits.Any(i => i.id == id) == true && Owns(id);

        /// <summary>
        /// Ids outside the current campaign are refused without a server call; otherwise the
        /// purchase is in paid currency and carries the price the player saw, so a changed quote is
        /// refused.
        /// </summary>
        public Task<string> BuyCampaignOutfit(string id, int expectedPrice)
        {
            if (Campaign?.outfits.Any(i => i.id == id) != true)
                return Task.FromResult(Copy.Shop.campaignOutfitUnavailable);
            return PurchaseAsync(id, Copy.Shop.paidSpark, expectedPrice);
        }

        /// <summary>
        /// The collection is bought through the campaign product's id, so PurchaseAsync's
        /// collection branch recomputes its completion price.
        /// </summary>
        public Task<string> BuyCampaignCollection(int expectedPrice)
        {
            if (Campaign?.product == null)
                return Task.FromResult(Copy.Shop.campaignCollectionUnavailable);
            return PurchaseAsync(Campaign.product.id, Copy.Shop.paidSpark, expectedPrice);
        }

        // Structural awaits in this file pin on the main thread (SynchronizationContext is set
        // there by Unity), so the plain backing fields are thread-safe under that assumption.
        public bool Busy { get; private set; }
        /// <summary>
        /// Starts as not-signed-in, and PurchaseAsync and SaveLook refuse while Error is non-null,
        /// so a successful Load, which clears it, must come first.
        /// </summary>
        public string Error { get; private set; } = Copy.Auth.notSignedIn;
        public event Action Changed;
        /// <summary>
        /// Server time from the last accepted offers reply plus monotonic seconds elapsed since it
        /// arrived, clamped at zero. Example: serverTime 12:00:00 received at realtime 100 gives
        /// 12:00:30 at realtime 130. With no shop reply yet, serverTime is default(DateTimeOffset).
        /// </summary>
        public DateTimeOffset ServerNow => serverTime.AddSeconds(Math.Max(0, Time.realtimeSinceStartupAsDouble - receivedAt));
        public long RotatesAt { get; private set; }
        /// <summary>
        /// Set from ShopSpecial.NextBoundary over the current offers; stays 0 when no shop reply
        /// was loaded.
        /// </summary>
        public long OfferChangesAt { get; private set; }
        readonly PlayFabAccount account = PlayFabAccount.Instance;
        readonly PlayFabShopSettings settings = PlayFabShopSettings.Current;
        OnlineOddmentShop shop;
        DateTimeOffset serverTime;
        double receivedAt;
        /// <summary>
        /// Reset compares against this so repeated Changed events for the same account revision do
        /// not wipe state.
        /// </summary>
        int accountRevision = -1;

        /// <summary>
        /// The catalog is cached in a per-title file under persistentDataPath, and ids it cannot
        /// resolve fall back to the built-in entries.
        /// </summary>
        PlayFabShopInventory()
        {
            Catalog = new ShopCatalog(settings,
                Path.Combine(Application.persistentDataPath,
                    "shopCatalog." + settings.titleId + ".json"),
                id => catalogItems.FirstOrDefault(i => i.id == id));
            account.Changed += Reset;
        }

        /// <summary>
        /// Clears session state like Reset but unconditionally and without recording the account
        /// revision, leaving Error set so purchases and look saves refuse until the next refresh.
        /// </summary>
        public void ForgetSessionForChecks()
        {
            Profile = new OddmentProfile { balance = 0 };
            shop = null; Campaign = null; RotatesAt = 0; OfferChangesAt = 0;
            HasData = false;
            refreshedAt = double.NegativeInfinity;
            Error = Copy.Shop.authenticationExpired;
            Changed?.Invoke();
        }

        /// <summary>
        /// Drops everything tied to the previous account and raises Changed so views stop showing
        /// its balance or wardrobe.
        /// </summary>
        void Reset()
        {
            // Only a new revision clears state; a second notification for the same revision is
            // ignored.
            if (accountRevision == account.Revision) return;
            accountRevision = account.Revision;
            Profile = new OddmentProfile { balance = 0 };
            shop = null; Campaign = null; RotatesAt = 0; OfferChangesAt = 0;
            HasData = false;
            refreshedAt = double.NegativeInfinity;
            Error = Copy.Shop.authenticationExpired;
            Changed?.Invoke();
        }

        public bool HasData { get; private set; }
        /// <summary>
        /// Negative infinity makes SecondsSinceRefresh infinite until the first successful Load.
        /// </summary>
        double refreshedAt = double.NegativeInfinity;

        /// <summary>
        /// Monotonic seconds since the last successful full server reconciliation.
        /// </summary>
        public double SecondsSinceRefresh => Time.realtimeSinceStartupAsDouble - refreshedAt;

        /// <summary>Test hook for indexing/reconciliation paths without changing game logic.</summary>
        public void ExpireForChecks() => refreshedAt = double.NegativeInfinity;
        /// <summary>
        /// Signed in: the equipped ids resolved through Find, with unknown ids dropped. Not signed
        /// in: the look cached on this device for the account's appearance key.
        /// </summary>
        public Oddment[] AppearanceItems => account.SignedIn
            ? Profile.equipped.Select(Find).Where(i => i != null).ToArray()
            // While sign-in is still resolving, the saved look stays hidden rather than
            // flashing the generic character under an adult's selection.
            : account.ResolvingSignIn
                ? Array.Empty<Oddment>()
                : OfflineShopLook.Load(account.AppearanceKey, Find);

        /// <summary>
        /// Searches the merged Items first, then the catalog's collections; returns null when
        /// neither holds the id.
        /// </summary>
        public Oddment Find(string id)
            => Items.FirstOrDefault(i => i.id == id) ?? Catalog?.Collections.FirstOrDefault(i => i.id == id);
        public bool Equipped(string id) => Profile.equipped.Contains(id);
        /// <summary>Owned as the last server reconciliation says; nothing local adds to it.</summary>
        public bool Owns(string id) => Profile.owned.Contains(id);

        /// <summary>
        /// Replaces every owned id carrying the castings prefix with the current SyrinorCloud list,
        /// then unequips prefixed items no longer owned. It edits Profile's lists in place.
        /// </summary>
        public void ApplyCastingOwnership()
        {
            Profile.owned.RemoveAll(id => id.StartsWith(GameTerms.SyrinorAssetPrefix));
            Profile.owned.AddRange(SyrinorCloud.Items.Select(i => i.id));
            Profile.equipped.RemoveAll(id =>
                id.StartsWith(GameTerms.SyrinorAssetPrefix) && !Profile.owned.Contains(id));
            Changed?.Invoke();
        }

        /// <summary>True only while the item is genuinely on sale now, judged by the server clock.</summary>
        public bool Available(Oddment item, DateTimeOffset now)
        {
            // Requires a server offer for the item; no offer means not available.
            var offer = shop?.offers?.FirstOrDefault(o => o.id == item.id);
            // Each check returns false: checkout off, signed out, no catalog id, no offer, a
            // free-claim offer that does not qualify as one, or unparseable start or end. The sale
            // window is half-open, from start inclusive to end exclusive, on ServerNow.
            if (!settings.CheckoutEnabled || !account.SignedIn || string.IsNullOrEmpty(item.catalogId ?? settings.CatalogId(item.id))
                || offer == null || (offer.freeClaim && !offer.IsFreeClaim)
                || !DateTimeOffset.TryParse(offer.startsAt, out var start)
                || !DateTimeOffset.TryParse(offer.endsAt, out var end)
                || ServerNow < start) return false;
            return ServerNow < end;
        }

        /// <summary>How long the last refresh took on each leg, for the diagnostics screen.</summary>
        public string LastRefreshTiming { get; private set; } = Copy.Shop.notRefreshed;

        /// <summary>Pulls the signed-in adult's persisted owned/equipped preference and balance.</summary>
        public async Task<string> RefreshAsync()
        {
            // Nothing is attempted while another refresh, purchase or look save holds Busy.
            if (Busy) return Copy.Shop.busy;
            if (!account.SignedIn) return Copy.Auth.notSignedIn;
            if (!settings.HasInventoryConfiguration)
                return Error = Copy.Shop.notConfigured;
            Busy = true;
            // Captured so Load can abandon its work if the account changes while it awaits.
            var revision = account.Revision;
            // Any exception from Load is turned into a friendly Error and a Changed event; the
            // published state stays whatever the last good Load left.
            try { await Load(revision); return Copy.Shop.refreshed; }
            catch (Exception ex) { Error = PlayFabAccount.Friendly(ex); Busy = false; Changed?.Invoke(); return Error; }
            finally { Busy = false; }
        }

        async Task Load(int revision)
        {
            // A refresh queued for an older account does nothing.
            if (revision != account.Revision) return;
            var client = account.Client;
            var refreshTimer = System.Diagnostics.Stopwatch.StartNew();
            var timings = new List<string>();
            // Wraps one refresh leg and records its elapsed milliseconds even when the leg throws.
            async Task<T> Track<T>(string name, Func<Task<T>> work)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try { return await work(); }
                finally { timings.Add(name + ": " + watch.ElapsedMilliseconds); }
            }
            // The role is refreshed only when it has been checked before; otherwise the leg
            // completes at once.
            var roleResolution = account.RoleChecked
                ? Track<bool>(Copy.Shop.refreshRole, account.RefreshRoleAsync)
                : Task.FromResult(true);
            var collectibleResolution = CollectibleCloud.Enabled
                ? Track(Copy.Shop.refreshCollectibles, async () => { await CollectibleCloud.Refresh(); return true; })
                : Task.FromResult(true);
            var syrinorResolution = SyrinorCloud.Enabled
                ? Track(Copy.Shop.refreshCastings, async () => { await SyrinorCloud.Refresh(); return true; })
                : Task.FromResult(true);
            // Yields the validated shop, its server time and the local receipt time; when checkout
            // or the function name is missing it yields a null shop and a default server time.
            var shopTask = settings.CheckoutEnabled && !string.IsNullOrEmpty(settings.shopFunction)
                ? Track(Copy.Shop.refreshCurrentOffers, async () =>
                {
                    var functions = new PlayFabCloudScriptInstanceAPI(account.Settings, account.Context);
                    var reply = await PlayFabAccount.Call<ExecuteFunctionResult>(
                        (ok, fail) => functions.ExecuteFunction(new ExecuteFunctionRequest
                        { FunctionName = settings.shopFunction, GeneratePlayStreamEvent = false }, ok, fail));
                    // A function error or empty result fails the whole refresh instead of looking
                    // like an empty shop.
                    if (reply.Error != null || reply.FunctionResult == null)
                        throw new InvalidDataException(Copy.Shop.catalogInvalid);
                    // The function result is serialized back to JSON text so JsonUtility can map
                    // it onto OnlineOddmentShop.
                    var parsed = JsonUtility.FromJson<OnlineOddmentShop>(
                        PlayFab.Json.PlayFabSimpleJson.SerializeObject(reply.FunctionResult));
                    // A malformed successful reply must remain distinguishable from an empty catalog.
                    // Reject malformed serverTime/offers before `shop` replaces the last good shop.
                    if (parsed?.offers == null || !DateTimeOffset.TryParse(parsed.serverTime,
                            out var serverTime)
                        || parsed.offers.Any(offer => offer == null || string.IsNullOrEmpty(offer.id)
                            || offer.price < 0)
                        || parsed.offers.Select(offer => offer.id).Distinct().Count() != parsed.offers.Length)
                        throw new InvalidDataException(Copy.Shop.catalogInvalid);
                    // receivedAt is taken once the reply is validated and pairs with serverTime
                    // for the clock estimate.
                    return (shop: parsed, serverTime,
                        receivedAt: Time.realtimeSinceStartupAsDouble);
                })
                : Task.FromResult((shop: (OnlineOddmentShop)null, serverTime: default(DateTimeOffset),
                    receivedAt: Time.realtimeSinceStartupAsDouble));
            // Pages the economy inventory 50 items at a time, following continuation tokens until
            // none is returned.
            var allTask = Track(Copy.Shop.refreshWallet, async () =>
            {
                var api = new PlayFabEconomyInstanceAPI(account.Settings, account.Context);
                var all = new List<InventoryItem>();
                string continuation = null, version = null;
                var seen = new HashSet<string>();
                do
                {
                    var page = await PlayFabAccount.Call<GetInventoryItemsResponse>(
                        (ok, fail) => api.GetInventoryItems(new GetInventoryItemsRequest
                        { Count = 50, ContinuationToken = continuation }, ok, fail));
                    // Every page must carry the first page's ETag; a change between pages means
                    // the inventory moved mid-read, and the refresh fails rather than mixing two
                    // versions.
                    if (version != null && version != page.ETag)
                        throw new InvalidDataException(Copy.Inventory.changedDuringRefresh);
                    version = page.ETag;
                    if (page.Items != null) all.AddRange(page.Items);
                    continuation = page.ContinuationToken;
                    // A continuation token seen before would loop forever, so it fails the refresh
                    // as possibly incomplete.
                    if (!string.IsNullOrEmpty(continuation) && !seen.Add(continuation))
                        throw new InvalidDataException(Copy.Inventory.possiblyIncomplete);
                } while (!string.IsNullOrEmpty(continuation));
                return all;
            });
            // Reads only the saved look key from the player's user data.
            var profileTask = Track(
                Copy.Shop.refreshPreference, () => PlayFabAccount.Call<GetUserDataResult>(
                (ok, fail) =>
                    client.GetUserData(new GetUserDataRequest
                    { Keys = new List<string> { LookKey } }, ok, fail)));
            // Offers and inventory are awaited first because the catalog presentation needs both.
            await Task.WhenAll(shopTask, allTask);
            var (nextShop, serverTime, receivedAt) = shopTask.Result;
            var all = allTask.Result;
            // Checked after each await so a refresh started under an old account never publishes.
            if (revision != account.Revision) return;
            // Catalog.Refresh receives the offer stores and the ids of items held in positive
            // amounts, and returns the offers it presents.
            var presentationTask = Track(
                Copy.Shop.refreshPresentation, () => Catalog.Refresh(nextShop?.stores,
                    all.Where(i => i.Amount > 0).Select(i => i.Id)));
            // Any leg that throws propagates to RefreshAsync before anything is published.
            await Task.WhenAll(roleResolution, collectibleResolution,
                syrinorResolution, profileTask, presentationTask);
            var preference = profileTask.Result;
            var offers = presentationTask.Result;
            if (revision != account.Revision) return;
            // Remember when the soonest current offer stops being available, using the same
            // primitive/timeline the presentation decided so no second definition can drift.
            long offerChanges = 0;
            // Offer selection is skipped entirely when no shop reply was loaded.
            if (nextShop != null)
            {
                // Presentation offers win; server offers are added only for ids the presentation
                // lacks, and anything withdrawn by id or shop item id is removed.
                var catalogIds = offers.Select(o => o.id).ToHashSet();
                var current = offers.Concat(nextShop.offers.Where(o => !catalogIds.Contains(o.id))).Where(o =>
                    !(nextShop.withdrawn ?? Array.Empty<string>()).Contains(o.id) &&
                    !(nextShop.withdrawn ?? Array.Empty<string>()).Contains(o.shopItemId)).ToArray();
                // Same calculation as ServerNow, but on the fresh reply, which is not yet stored
                // in the fields.
                var serverNow = serverTime.AddSeconds(
                    Math.Max(0, Time.realtimeSinceStartupAsDouble - receivedAt));
                offerChanges = ShopSpecial.NextBoundary(current, serverNow);
                nextShop.offers = ShopSpecial.SelectOffers(current, serverNow);
            }
            // Ownership from the inventory, limited to items present in the merged list.
            var next = Project(all, settings, Items);
            // Awarded collectibles are owned regardless of whether a checkout offer exists yet for them.
            if (CollectibleCloud.Enabled)
                next.owned.AddRange(CollectibleCloud.Profile.items.Select(i => i.id));
            // Casting items count as owned whenever that cloud source is enabled.
            if (SyrinorCloud.Enabled)
                next.owned.AddRange(SyrinorCloud.Items.Select(i => i.id));
            // Server-granted special outfits are owned even with no checkout offer at all.
            next.owned.AddRange(Items.Where(i => SpecialEntitlements.Grants(i.id))
                .Select(i => i.id).Where(id => !next.owned.Contains(id)));
            // Only a stored look is considered; a missing key leaves Project's equipped list.
            if (preference.Data != null && preference.Data.TryGetValue(LookKey, out var json))
            {
                // Keeps saved ids that are owned and resolvable, then reduces them to one per
                // slot.
                try { next.equipped = WardrobeSets.OnePerSlot((JsonUtility.FromJson<OddmentProfile>(json.Value)?.equipped ?? new List<string>())
                    .Where(id => next.owned.Contains(id) && Find(id) != null), Find, true); }
                // Malformed account data is ignored in favor of the server's verified state.
                catch (ArgumentException) { }
            }
            // A saved wardrobe may name items that are no longer owned; never equip a locked item.
            using (var delivery = new CollectionDelivery(null))
            {
                // Normalization against ownership runs only when Prepare reports success.
                if (await delivery.Prepare(next.equipped.Select(Find), ContentPriority.EquippedSelf))
                    next.equipped = WardrobeSets.Normalize(next.equipped, Find,
                        next.owned.Contains);
            }
            // Last revision check; nothing below awaits, so the publish that follows cannot be
            // split by an account change.
            if (revision != account.Revision) return;
            // An acknowledged purchase's pending journal retires once the server shows it
            // delivered. A valid journal is never deleted on a negative read.
            var pendingPath = PendingPath;
            // The journal is removed only when it belongs to this player and Delivered finds the
            // item in the fresh inventory or ownership; an unreadable or unmatched journal stays.
            if (File.Exists(pendingPath))
            {
                var pending = JsonUtility.FromJson<PendingOddmentPurchase>(File.ReadAllText(pendingPath));
                if (pending != null && pending.playerId == account.PlayerId && pending.Delivered(
                        all, next.owned))
                    File.Delete(pendingPath);
            }
            // All shop fields are replaced together here, after every await, so a failed refresh
            // leaves the previous state whole.
            shop = nextShop;
            this.serverTime = serverTime;
            this.receivedAt = receivedAt;
            RotatesAt = Catalog.RotatesAt;
            OfferChangesAt = offerChanges;
            // Offer prices and flags are written onto the shared item objects before the campaign
            // is derived from them.
            ApplyOfferPresentation(Items, shop?.offers);
            // The campaign is the first catalog collection from which ShopCampaign.FromOffers
            // builds one, judged at the new server time.
            Campaign = Catalog.Collections.Select(i => ShopCampaign.FromOffers(i, Items, shop?.offers, ServerNow))
                .FirstOrDefault(c => c != null);
            Profile = next;
            // Cache the adult wardrobe for the pre-login stage roster on this device.
            OfflineShopLook.Save(account.AppearanceKey, next.equipped.ToArray());
            // Clearing Error is what lets purchases and look saves proceed.
            Error = null;
            HasData = true;
            refreshedAt = Time.realtimeSinceStartupAsDouble;
            // Total time followed by each leg's time, joined with the middle-dot separator.
            LastRefreshTiming = Copy.Shop.refreshedIn + refreshTimer.ElapsedMilliseconds
                + Copy.Core.middleDot + string.Join(Copy.Core.middleDot, timings);
            Debug.Log("[shop] " + LastRefreshTiming);
            Changed?.Invoke();
        }

        /// <summary>
        /// Paints the current checkout offer's price onto the matching catalog entries in
        /// place, so every consumer reads one source.
        /// </summary>
        internal static void ApplyOfferPresentation(IEnumerable<Oddment> items,
            IEnumerable<OnlineOddmentOffer> offers)
        {
            // ToDictionary throws ArgumentException if two offers share an id; a null offer list
            // means no item matches.
            var byId = (offers ?? Array.Empty<OnlineOddmentOffer>()).ToDictionary(o => o.id);
            foreach (var item in items)
            {
                // Flags are cleared first so an item whose offer disappeared loses them; price and
                // paidPrice are only written when an offer matches.
                item.shopFreeClaim = false;
                item.shopSpecial = null;
                if (byId.TryGetValue(item.id, out var offer))
                {
                    // The earned price comes from the prices block when present, else the flat
                    // price; the paid price defaults to 0.
                    item.price = offer.prices?.earned ?? offer.price;
                    item.paidPrice = offer.prices?.paid ?? 0;
                    // Bundled items never show as free claims.
                    item.shopFreeClaim = offer.IsFreeClaim && item.shopBundle == null;
                    item.shopSpecial = ShopSpecial.FromOffer(offer);
                }
            }
        }

        /// <summary>
        /// Sums quantities per currency in long, so rows of 30 and 20 sparks give 50 without int
        /// overflow. A negative total or one above int.MaxValue throws rather than showing a
        /// smaller balance. Owned ids keep the order of items and include only ids held in a
        /// positive amount.
        /// </summary>
        public static OddmentProfile Project(IEnumerable<InventoryItem> inventory, PlayFabShopSettings config, Oddment[] items)
        {
            var rows = inventory.ToArray();
            // Whole-sparks quantities make floating comparison and double rounding
            // unnecessary; malformed account data must not silently present a lower balance.
            var raw = rows.Where(i => i.Id == config.sparksItemId).Sum(i => (long)(i.Amount ?? 0));
            if (raw < 0 || raw > int.MaxValue) throw new InvalidDataException(Copy.Inventory.sparksCountInvalid);
            // With no paid currency item configured, the paid balance is 0.
            var paidRaw = string.IsNullOrEmpty(config.paidSparksItemId) ? 0
                : rows.Where(i => i.Id == config.paidSparksItemId).Sum(i => (long)(i.Amount ?? 0));
            if (paidRaw < 0 || paidRaw > int.MaxValue) throw new InvalidDataException(Copy.Inventory.paidSparksCountInvalid);
            // Ids with empty names or zero or negative amounts never count as held.
            var held = rows.Where(i => (i.Amount ?? 0) > 0).Select(i => i.Id).Where(id => !string.IsNullOrEmpty(id)).ToHashSet();
            return new OddmentProfile
            {
                balance = (int)raw,
                paidBalance = (int)paidRaw,
                owned = items.Where(i => held.Contains(i.id)).Select(i => i.id).Distinct().ToList()
            };
        }

        /// <summary>
        /// One journal per title and player, so an attempt never carries over to another account.
        /// </summary>
        string PendingPath => Path.Combine(Application.persistentDataPath, "pendingShopPurchase." + account.Settings.TitleId + "." + account.PlayerId + ".json");

        /// <summary>
        /// Defaults to the earned currency with no reviewed price.
        /// </summary>
        public Task<string> PurchaseAsync(string id) => PurchaseAsync(id, Copy.Shop.Spark);

        public Task<string> PurchaseAsync(string id, string currency)
            => PurchaseAsync(id, currency, null);

        /// <summary>
        /// Completes an outstanding journal or starts a new attempt, calls the purchase cloud
        /// function, reloads, and maps the reply to a message.
        /// </summary>
        async Task<string> PurchaseAsync(string id, string currency, int? reviewedPrice)
        {
            // Only the three known currencies are accepted.
            if (currency != Copy.Shop.Spark && currency != Copy.Shop.paidSpark && currency != CurrencyKind.Free)
                return Copy.Shop.unknownCurrency;
            var normal = currency == "RM" ? Copy.Shop.realMoney : Copy.Shop.sparksWord;
            // Refuses while any refresh, purchase, save or account operation is running.
            if (Busy || account.Busy) return Copy.Shop.busy;
            // A pending Error means state is not verified, so nothing is bought on stale
            // ownership.
            if (!account.SignedIn || Error != null) return Copy.Shop.couldNotVerify;
            if (!settings.CheckoutEnabled || string.IsNullOrWhiteSpace(settings.purchaseFunction))
                return Copy.Shop.purchasesUnavailable;
            if (Find(id) == null) return Copy.Shop.outfitUnavailable;
            if (Owns(id)) return Copy.Shop.alreadyOwned;
            // Held until finally, including through the reload after the call.
            Busy = true;
            var revision = account.Revision;
            try
            {
                var path = PendingPath;
                var pending = File.Exists(path) ? JsonUtility.FromJson<PendingOddmentPurchase>(File.ReadAllText(path)) : null;
                // An existing journal must match player, item and currency, a missing currency
                // counting as the earned one, and hold a valid Guid request id; any mismatch
                // refuses without calling the server.
                if (pending != null && (pending.playerId != account.PlayerId || pending.itemId != id || (pending.currency ?? Copy.Shop.Spark) != currency || !Guid.TryParse(pending.requestId, out _)))
                    return Copy.Shop.paymentAttemptMismatch;
                // A matching journal skips availability and price checks so the retry resends the
                // same request.
                if (pending == null)
                {
                    // New attempts need the offer to be on sale now by the server clock.
                    if (!Available(Find(id), ServerNow)) return Copy.Shop.notAvailableRightNow;
                    try
                    {
                        var offer = shop?.offers?.FirstOrDefault(o => o.id == id);
                        // A collection is bought only as the current campaign's product, in paid
                        // currency, at the price that completes it.
                        if (Find(id).shopBundle?.kind == "collection")
                        {
                            if (Campaign?.product?.id != id || currency != Copy.Shop.paidSpark)
                                return Copy.Shop.campaignCollectionUnavailable;
                            // A JSON round trip copies the offer so the completion price does not
                            // overwrite the shared shop offer.
                            offer = JsonUtility.FromJson<OnlineOddmentOffer>(JsonUtility.ToJson(offer));
                            offer.prices.paid = Campaign.CompletionPrice(OwnsCampaignOutfit);
                        }
                        // Create may throw InvalidDataException, whose message is returned to the
                        // player.
                        pending = PendingOddmentPurchase.Create(account.PlayerId, Find(id), offer, currency);
                        // A reduced campaign price is shown before the player chooses to complete
                        // a collection. If the quote changes, the preview must not be replayed
                        // at a different total.
                        if (reviewedPrice.HasValue && pending.expectedPrice != reviewedPrice.Value)
                            return Copy.Shop.priceChanged;
                    }
                    catch (InvalidDataException ex) { return ex.Message; }
                }
                // Write the journal beside its destination, then move it into place.
                Directory.CreateDirectory(Application.persistentDataPath);
                // Written only when absent; writing to a .new file then moving it keeps a
                // half-written file from being read as the journal.
                if (!File.Exists(path))
                {
                    var temporary = path + ".new";
                    File.WriteAllText(temporary, JsonUtility.ToJson(pending));
                    File.Move(temporary, path);
                }
                // The journal's arguments are sent so a retry repeats the same request.
                var api = new PlayFabCloudScriptInstanceAPI(account.Settings, account.Context);
                var result = await PlayFabAccount.Call<ExecuteFunctionResult>(
                    (ok, fail) => api.ExecuteFunction(new ExecuteFunctionRequest
                    { FunctionName = settings.purchaseFunction, GeneratePlayStreamEvent = false,
                      FunctionParameter = pending.Arguments() }, ok, fail));
                // No usable reply: the journal stays so the attempt can be retried or later found
                // delivered.
                if (result.Error != null || result.FunctionResult == null)
                    return normal + Copy.Shop.paymentNotConfirmedSuffix;
                var reply = JsonUtility.FromJson<OddmentPurchaseReply>(PlayFab.Json.PlayFabSimpleJson.SerializeObject(result.FunctionResult));
                // These codes mean the account is not linked to the store; the journal is kept.
                if (reply?.code == "notJoinedYet" || reply?.code == "gameNotJoined")
                    return Copy.Shop.storeNotLinked;
                // Definitive refusals are safe, while ambiguous/provider-confirmation cases keep
                // the exact payment guard and the intentional idempotency nonce for bounded retry.
                if (reply == null || (!reply.success && !PendingOddmentPurchase.DefinitiveRefusal(reply)))
                    return normal + Copy.Shop.paymentNotConfirmedSuffix;
                // A definitive refusal deletes the journal; success keeps it until Load sees the
                // delivery.
                if (!reply.success) File.Delete(path);
                // Reloads under the revision captured before the call; Load deletes the journal
                // once the item shows as delivered.
                await Load(revision);
                // A journal surviving the reload means the success is not yet visible in the
                // inventory.
                if (reply.success)
                    return File.Exists(path) ? normal + Copy.Shop.retryingCollectionSuffix : Copy.Shop.addedForever;
                // Known refusal codes map to their messages; any other says nothing was charged in
                // the currency used.
                return reply.code == "offerExpired" ? Copy.Shop.offerExpired
                    : reply.code == "alreadyOwned" ? Copy.Shop.alreadyOwned
                    : reply.code == "itemUnavailable" ? Copy.Shop.itemUnavailable
                    : reply.code == "cannotBuyGift" ? Copy.Shop.cannotBuyGift
                    : reply.code == "specialMissing" || reply.code == "specialHidden" || reply.code == "specialExhausted" ? Copy.Shop.specialUnavailable
                    : reply.code == "noFreeClaim" ? Copy.Shop.noFreeClaim
                    : reply.code == "freeClaimClaimed" ? Copy.Shop.freeClaimClaimed
                    : reply.code == "campaignNotActive" ? Copy.Shop.campaignNotActive
                    : reply.code == "maintenance" ? Copy.Shop.storeMaintenance
                    : Copy.Shop.purchaseNotMade + (currency == Copy.Shop.paidSpark ? Copy.Shop.paidSparksUnchanged : Copy.Shop.sparksUnchanged);
            }
            catch (Exception) { return Copy.Shop.paymentOrRetryPossiblePrefix + normal.ToLowerInvariant() + Copy.Shop.paymentOrRetryPossibleSuffix; }
            finally { Busy = false; }
        }

        /// <summary>
        /// Equips an owned item and saves the look to the account, waiting for the server's
        /// verdict; a failed save restores the previous look.
        /// </summary>
        public Task<string> EquipAsync(string id, bool wholeOutfit = false) => SaveLook(id, wholeOutfit: wholeOutfit);
        /// <summary>
        /// Passes remove so the id is taken off rather than put on.
        /// </summary>
        public Task<string> UnequipAsync(string id, bool wholeOutfit = false) => SaveLook(id, true, wholeOutfit);

        /// <summary>
        /// Takes off EVERYTHING and persists that, so the next load really does fall
        /// back to the default look instead of quietly restoring the last one.
        /// </summary>
        public Task<string> ClearLookAsync() => SaveLook(null);

        /// <summary>
        /// Edits a copy of the profile, shows it at once, writes the equipped list to user data,
        /// and restores the previous profile if the write fails or the account changes meanwhile.
        /// </summary>
        async Task<string> SaveLook(string id, bool remove = false, bool wholeOutfit = false)
        {
            // Removing with no id does nothing and returns an empty message.
            if (remove && string.IsNullOrEmpty(id)) return "";
            if (Busy || account.Busy) return Copy.Shop.busy;
            if (!account.SignedIn || Error != null) return Copy.Shop.couldNotVerify;
            // Unowned, unknown and collection items are refused with an empty message.
            if (id != null && (!Owns(id) || Find(id) == null || Find(id).shopBundle?.kind == "collection")) return "";   // Never optimistically dress in an unowned item.
            Busy = true;
            var revision = account.Revision;
            try
            {
                // Items with a content package must have it ready before they are worn.
                if (!remove && id != null && Find(id).contentPackage != null)
                {
                    if (await ContentCache.Shared.Ensure(Find(id).contentPackage, ContentPriority.EquippedSelf) != ContentState.Ready)
                        return Copy.Shop.wardrobeModelUnavailable;
                }
                if (revision != account.Revision) return Copy.Shop.authenticationExpired;
                // A JSON round trip copies the committed profile so edits stay off it until it is
                // replaced.
                var next = JsonUtility.FromJson<OddmentProfile>(JsonUtility.ToJson(Profile));
                // A null id clears the whole look.
                if (id == null) next.equipped.Clear();
                else if (remove) WardrobeSets.Unequip(next.equipped, id, Find, wholeOutfit);
                else { var why = WardrobeSets.Equip(next.equipped, Find(id), Find, Owns, wholeOutfit); if (why != null) return why; }
                // The new look is shown before the write confirms it.
                var previous = Profile; Profile = next; Changed?.Invoke();
                try
                {
                    // Only the equipped list is persisted; the balance is written as 0.
                    var preference = new OddmentProfile { balance = 0, equipped = next.equipped };
                    await PlayFabAccount.Call<UpdateUserDataResult>(
                        (ok, fail) => account.Client.UpdateUserData(new UpdateUserDataRequest
                        { Permission = UserDataPermission.Private, Data = new Dictionary<string, string>
                          { [LookKey] = JsonUtility.ToJson(preference) } }, ok, fail));
                    if (revision != account.Revision)
                    {
                        // Rolled back only if Profile is still this copy; a Load that replaced it
                        // meanwhile is left alone.
                        if (ReferenceEquals(Profile, next)) { Profile = previous; Changed?.Invoke(); }
                        return Copy.Shop.authenticationExpired;
                    }
                }
                catch (Exception ex)
                {
                    // A failed write must not pose as a saved wardrobe. Restore the committed
                    // truth and say so.
                    if (ReferenceEquals(Profile, next)) { Profile = previous; Changed?.Invoke(); }
                    return PlayFabAccount.Friendly(ex);
                }
                // The device cache is updated only after the account write succeeded.
                OfflineShopLook.Save(account.AppearanceKey, next.equipped.ToArray());
                return Copy.Shop.wardrobeSaved;
            }
            catch (Exception ex) { return PlayFabAccount.Friendly(ex); }
            finally { Busy = false; }
        }
    }
}
