/*
 * Keeps a local, file-backed wardrobe made of a read-only catalog plus a saved profile of
 * balances, owned ids, equipped ids, gallery creations and wall plinths. Each mutating action
 * first checks the current profile, then passes a lambda to Commit. Commit applies the lambda to a
 * deep copy, writes that copy to disk, and only then swaps it in and raises Changed. The
 * constructor validates the catalog and loads and normalizes any save; a failed read sets Error,
 * after which Commit refuses every change. A campaign layer sells three cloak outfits singly or as
 * a discounted set, paid in a separate balance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class OddmentStore : IShopInventory, IShopCampaignInventory
    {
        /// <summary>
        /// Available lets items flagged alpha be bought from AlphaStart inclusive up to AlphaEnd
        /// exclusive; the campaign's own window strings are set separately in
        /// PrepareCampaignPreview.
        /// </summary>
        public static readonly DateTimeOffset AlphaStart = new DateTimeOffset(2026, 9, 14, 0, 0, 0, TimeSpan.Zero);
        public static readonly DateTimeOffset AlphaEnd = new DateTimeOffset(2026, 11, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// local caches the instance that Local builds lazily. The swap throws unless
        /// CollectionGameplayProbe.Requested is set, and it returns the previous instance so a
        /// probe can restore it afterwards.
        /// </summary>
        static OddmentStore local; internal static OddmentStore SwapGameplayFixture(OddmentStore replacement) { if (!CollectionGameplayProbe.Requested) throw new InvalidOperationException("Profile parameter overrides are private gameplay-probe state."); var previous = local; local = replacement; return previous; }
        /// <summary>
        /// profile is replaced wholesale by Commit rather than edited in place; path names the save
        /// file, whose ".new" and ".bak" siblings are used while writing.
        /// </summary>
        readonly Oddment[] catalogItems; OddmentProfile profile; string error; event Action changed; readonly string path; ShopCampaign campaign;
        /// <summary>
        /// When set, this clock drives CampaignNow and so the campaign sale window; Purchase and
        /// PurchaseAsync still use real UTC time.
        /// </summary>
        public System.Func<DateTimeOffset> PreviewClock;

        /// <summary>
        /// Throws for more than 200 creations, duplicate ids, an id over 96 characters or without
        /// the "microcollect:" prefix, or an item both validators reject; the constructor turns
        /// that into Error. Each of the nine plinths then keeps only an owned, resolvable id not
        /// already seen, so for a repeated id the lowest plinth wins, and the wall color is clamped
        /// to 0..4.
        /// </summary>
        void NormalizeGallery() { if (Profile.creations == null) Profile.creations = new List<Oddment>(); if (Profile.creations.Count > 200 || Profile.creations.Any(i => !((CollectorRecipes.Valid(i) || SyrinorAsset.ValidItem(i)) && !string.IsNullOrEmpty(i.id) && i.id.StartsWith("microcollect:")) || i.id.Length > 96) || Profile.creations.Select(i => i.id).Distinct().Count() != Profile.creations.Count) throw new InvalidDataException("Saved Oddments are malformed or too large."); if (Profile.wall == null || Profile.wall.Length != 9) Profile.wall = new string[9]; var seen = new HashSet<string>(); for (var i = 0; i < 9; i++) if (!Owns(Profile.wall[i]) || Find(Profile.wall[i]) == null || !seen.Add(Profile.wall[i])) Profile.wall[i] = null; Profile.wallColor = Mathf.Clamp(Profile.wallColor, 0, 4); }
        /// <summary>
        /// The 64-character id limit is stricter than the 96 the loader accepts. quotedCost must
        /// equal the current binding cost, so a price change between quote and confirmation is
        /// refused. The draft is deep-copied through a JSON round trip, and then its text is
        /// cleaned and its price zeroed.
        /// </summary>
        public string Bind(Oddment draft, int quotedCost) { if (!CollectorRecipes.Valid(draft) || string.IsNullOrEmpty(draft.id) || !draft.id.StartsWith("microcollect:") || draft.id.Length > 64) return "That snapshot needs attention before it can be bound."; if (Find(draft.id) != null) return "Already owned."; var cost = CollectorSettings.Current.bindingCost; if (quotedCost != cost) return "Binding prices changed. Review the new cost."; if (Profile.balance < cost) return "Not enough gold."; if (Profile.creations.Count >= 200) return "Your gallery shelf is full."; var item = JsonUtility.FromJson<Oddment>(JsonUtility.ToJson(draft)); item.title = CollectorRecipes.Clean(item.title, 48); item.inscription = CollectorRecipes.Clean(item.inscription, 180); item.createdUtc = DateTimeOffset.UtcNow.ToString("O"); item.price = 0; return Commit(p => { p.balance -= cost; p.creations.Add(item); p.owned.Add(item.id); }, "Generated snapshot bound outright."); }

        /// <summary>
        /// A null id clears the plinth. If the id already sits on another plinth, the two swap:
        /// with wall[2]="a" and wall[5]="b", placing "a" on 5 gives wall[2]="b" and wall[5]="a".
        /// </summary>
        public string PlaceOnWall(string id, int socket) { if (socket < 0 || socket >= 9 || (id != null && (!Owns(id) || Find(id) == null))) return "Only an owned collection and one of nine plinths can go on the wall."; return Commit(p => { var old = Array.IndexOf(p.wall, id); if (id != null && old >= 0 && old != socket) p.wall[old] = p.wall[socket]; p.wall[socket] = id; }, id == null ? "Plinth cleared." : "Collection placed on the wall."); }
        /// <summary>
        /// A wall color of 7 is stored as 4. Reveal and placement edit the first creation with that
        /// id inside Commit's copy, and the placement is stored through Copy().
        /// </summary>
        public string SetWallColor(int color) => Commit(p => p.wallColor = Mathf.Clamp(color, 0, 4), "Wall color updated."); public string ReceiveSyrinor(Oddment item) { if (!SyrinorAsset.ValidItem(item)) return "That handoff is invalid."; if (Find(item.id) != null) return "Already owned."; if (Profile.creations.Count >= 200) return "Your gallery shelf is full."; return Commit(p => { p.creations.Add(item); p.owned.Add(item.id); }, "The handoff was recorded in your gallery."); } public string RevealSyrinor(string id) { if (!Owns(id) || !SyrinorAsset.ValidItem(Find(id))) return "No compatible Syrinor is in your gallery."; return Commit(p => p.creations.First(i => i.id == id).castRevealed = true, "The video Syrinor has been inspected."); } public string PlaceSyrinor(string id, SyrinorPlacement placement) { if (!Owns(id) || !SyrinorAsset.ValidItem(Find(id)) || placement == null || !placement.Valid) return "No compatible Syrinor placement is available."; return Commit(p => p.creations.First(i => i.id == id).castPlacement = placement.Copy(), "Syrinor placement reviewed."); }
        /// <summary>
        /// Returns the cloud inventory when the shop settings enable it, and otherwise the lazily
        /// built local store.
        /// </summary>
        public static IShopInventory Current => PlayFabShopSettings.Current.UseCloudInventory ? PlayFabShopInventory.Instance : (IShopInventory)Local;
        /// <summary>
        /// The async wrappers run synchronously and return already-completed tasks; this store
        /// always reports preview mode and is never busy.
        /// </summary>
        public bool IsPreview => true; public bool Busy => false; public System.Threading.Tasks.Task<string> PurchaseAsync(string id) => System.Threading.Tasks.Task.FromResult(Purchase(id, DateTimeOffset.UtcNow)); public System.Threading.Tasks.Task<string> EquipAsync(string id, bool wholeOutfit = false) => System.Threading.Tasks.Task.FromResult(Equip(id, wholeOutfit)); public System.Threading.Tasks.Task<string> UnequipAsync(string id, bool wholeOutfit = false) => System.Threading.Tasks.Task.FromResult(Unequip(id, wholeOutfit)); public System.Threading.Tasks.Task<string> ClearLookAsync() => System.Threading.Tasks.Task.FromResult(ClearLook());
        /// <summary>
        /// The last argument is true only when local Syrinoring is requested and the command line
        /// contains "--ember-fixture".
        /// </summary>
        public static OddmentStore Local => local != null ? local : local = CollectionPreviewInventory.Create(Resources.Load<TextAsset>("Oddments").text, Application.persistentDataPath, Syrinoring.LocalRequested, Syrinoring.LocalRequested && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--ember-fixture") >= 0);
        /// <summary>
        /// Builds a new array on every call, with the catalog first and then the creations, so Find
        /// and Owns scan linearly each time.
        /// </summary>
        public Oddment[] Items => catalogItems.Concat(Profile?.creations ?? new List<Oddment>()).ToArray();
        public OddmentProfile Profile { get => profile; private set => profile = value; }
        public string Error { get => error; private set => error = value; }
        public event Action Changed { add => changed += value; remove => changed -= value; }

        public OddmentStore(string catalog, string savePath)
        {
            path = savePath;
            catalogItems = JsonUtility.FromJson<OddmentCatalog>(catalog).items;
            var ids = new HashSet<string>();
            // Profile is still null here, so Items yields only catalog entries. A blank or
            // duplicate id, a negative price or an unknown slot throws, and the constructor does
            // not catch it.
            foreach (var item in Items)
                if (string.IsNullOrWhiteSpace(item.id) || !ids.Add(item.id) || item.price < 0 || !ValidSlot(item.slot)) throw new InvalidDataException("Invalid Oddment: " + item.id);
            Profile = new OddmentProfile();
            // With no save file the store starts from a fresh profile and Error stays null.
            if (!File.Exists(path)) return;
            try
            {
                Profile = JsonUtility.FromJson<OddmentProfile>(File.ReadAllText(path));
                // Only version 1 with a non-negative balance and both lists present is accepted.
                if (Profile == null || Profile.version != 1 || Profile.balance < 0 || Profile.owned == null || Profile.equipped == null) throw new InvalidDataException("Saved profile is malformed.");
                // The gallery is normalized before equipped ids are filtered, so Find can resolve
                // creation ids worn from the gallery.
                NormalizeGallery();
                Profile.owned = Profile.owned.Distinct().ToList();
                // Equipped ids are first limited to owned, known items and cut to one per slot,
                // and then WardrobeSets.Normalize applies its rules.
                Profile.equipped = WardrobeSets.OnePerSlot(Profile.equipped.Where(id => Owns(id) && Find(id) != null), Find, true);
                Profile.equipped = WardrobeSets.Normalize(Profile.equipped, Find, Owns);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is UnauthorizedAccessException) { Profile = new OddmentProfile(); Error = "Your preview purse could not be read; no paid action will run without a clean save."; }
        }

        public Oddment Find(string id) => Items.FirstOrDefault(i => i.id == id);
        /// <summary>
        /// Exactly eight slot names are accepted; the check is case-sensitive.
        /// </summary>
        public static bool ValidSlot(string slot) => slot == "coin" || slot == "wand" || slot == "hat" || slot == "cloak" || slot == "collar" || slot == "leftBracer" || slot == "rightBracer" || slot == "tailGem";
        public static string EquipmentSlot(string slot) => slot;
        /// <summary>
        /// An id also counts as owned when a special entitlement grants it, but only if that id
        /// exists in Items.
        /// </summary>
        public bool Owns(string id) => Profile.owned.Contains(id) || (SpecialEntitlements.Grants(id) && Items.Any(i => i.id == id));
        public bool Equipped(string id) => Profile.equipped.Contains(id);
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, non-alpha items are always available and alpha
        /// items only inside the window; a null item is never available.
        /// </summary>
        public bool Available(Oddment item, DateTimeOffset now) => item != null && (!item.alpha || now >= AlphaStart && now < AlphaEnd);
        /// <summary>
        /// Pieces that share a cast asset with a campaign outfit are refused here, so they can be
        /// bought only through the campaign methods.
        /// </summary>
        public string Purchase(string id, DateTimeOffset now) { var item = Find(id); if (Error != null) return Error; if (item == null) return "No such Oddment."; if (Campaign != null && Campaign.outfits.Any(i => i.castAsset == item.castAsset)) return "Buy a campaign collection as one unit; spare campaign pieces are already included."; if (Owns(id)) return "Already owned."; if (!Available(item, now)) return "This shopfront is not open."; if (Profile.balance < item.price) return "Not enough gold."; return Commit(p => { p.balance -= item.price; p.owned.Add(id); }, "Acquired."); }
        /// <summary>
        /// WardrobeSets.Equip edits a copied list and returns an error string or null; the copy is
        /// committed only on null.
        /// </summary>
        public string Equip(string id, bool wholeOutfit = false) { var item = Find(id); if (item == null || !Owns(id)) return "Acquire it first."; var next = new List<string>(Profile.equipped); var e = WardrobeSets.Equip(next, item, Find, Owns, wholeOutfit); if (e != null) return e; return Commit(p => p.equipped = next, "Outfit worn."); }
        public string Unequip(string id, bool wholeOutfit = false) { if (Find(id) == null || !Owns(id)) return "Already unequipped."; return Commit(p => WardrobeSets.Unequip(p.equipped, id, Find, wholeOutfit), "Removed from your look."); }
        public string ClearLook() => Commit(p => p.equipped.Clear(), "Look cleared.");
        /// <summary>
        /// Each match id pays once, between 1 and 100, into balance rather than paidBalance; the
        /// reward list is created lazily on the first award.
        /// </summary>
        public string AwardMatchSparks(string matchId, int amount) { if (string.IsNullOrEmpty(matchId) || amount <= 0 || amount > 100) return "Invalid Spark reward."; if (Profile.matchRewards?.Contains(matchId) == true) return "This match paid Sparks already."; return Commit(p => { p.matchRewards ??= new List<string>(); p.matchRewards.Add(matchId); p.balance += amount; }, "Sparks awarded."); }

        string Commit(Action<OddmentProfile> change, string success)
        {
            if (Error != null) return Error;
            // The JSON round trip gives a deep copy, so a failed save leaves Profile exactly as it
            // was.
            var c = JsonUtility.FromJson<OddmentProfile>(JsonUtility.ToJson(Profile)); change(c);
            try
            {
                // The change is written to a ".new" file first so a partial write never replaces
                // the live save.
                Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path + ".new", JsonUtility.ToJson(c, true));
                // File.Replace keeps the previous save as ".bak"; the first save has nothing to
                // replace, so it is moved into place.
                if (File.Exists(path)) File.Replace(path + ".new", path, path + ".bak"); else File.Move(path + ".new", path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return "Could not save that wardrobe change."; }
            // The new profile and the Changed event take effect only after the file write
            // succeeds.
            Profile = c; changed?.Invoke(); return success;
        }

        public ShopCampaign Campaign { get => campaign; private set => campaign = value; }
        public DateTimeOffset CampaignNow => PreviewClock?.Invoke() ?? DateTimeOffset.UtcNow;
        public void PrepareCampaignPreview(string[] outfitIds, int individualPrice = 999, int collectionPrice = 2499)
        {
            // The collection price must lie strictly between two and three individual prices; with
            // the defaults, 1998 < 2499 < 2997, so it passes.
            if (outfitIds == null || outfitIds.Length != 3 || outfitIds.Distinct().Count() != 3 || individualPrice <= 0 || collectionPrice <= individualPrice * 2 || collectionPrice >= individualPrice * 3) throw new InvalidDataException("Campaign preview needs three distinct outfits and a discounted collection price.");
            // Each outfit must be a valid cloak whose pieces, sorted by slot, match
            // CollectionAsset.Slots exactly.
            var o = outfitIds.Select(Find).ToArray(); if (o.Any(i => !CollectionAsset.ValidItem(i) || i.slot != "cloak" || !OutfitPieces(i).Select(p => p.slot).OrderBy(s => s).SequenceEqual(CollectionAsset.Slots.OrderBy(s => s)))) throw new InvalidDataException("Campaign preview needs three complete collection outfits.");
            // These fields are set on the catalog objects themselves, so Find and Items show the
            // campaign titles and prices from then on.
            foreach (var item in o) { item.paidPrice = individualPrice; item.costume = true; item.title = item.collection; }
            Campaign = new ShopCampaign { title = "Alpha Preview Trade", outfits = o, collectionPrice = collectionPrice, startsAt = "2026-09-14T00:00:00Z", endsAt = "2026-11-01T00:00:00Z" };
        }
        /// <summary>
        /// Pieces are all valid collection items sharing the outfit's cast asset, including the
        /// cloak itself.
        /// </summary>
        Oddment[] OutfitPieces(Oddment outfit) => Items.Where(i => i.castAsset == outfit.castAsset && CollectionAsset.ValidItem(i)).ToArray();
        public bool OwnsCampaignOutfit(string id) { var item = Campaign?.outfits.FirstOrDefault(i => i.id == id); return item != null && OutfitPieces(item).All(i => Profile.owned.Contains(i.id)); }
        /// <summary>
        /// An outfit is partial when at least one of its pieces is owned but not all of them are.
        /// </summary>
        bool HasPartialCampaignOutfit() => Campaign.outfits.Any(i => OutfitPieces(i).Any(p => Profile.owned.Contains(p.id)) && !OwnsCampaignOutfit(i.id));
        /// <summary>
        /// A single outfit costs its paidPrice, and any partial campaign outfit blocks the
        /// purchase.
        /// </summary>
        public System.Threading.Tasks.Task<string> BuyCampaignOutfit(string id, int expectedPrice) { var item = Campaign?.outfits.FirstOrDefault(i => i.id == id); if (item == null) return System.Threading.Tasks.Task.FromResult("No such campaign outfit."); if (OwnsCampaignOutfit(id)) return System.Threading.Tasks.Task.FromResult("Already owned."); if (HasPartialCampaignOutfit()) return System.Threading.Tasks.Task.FromResult("Sparks cannot buy part of a multi-piece collection; use the complete-collection price."); return System.Threading.Tasks.Task.FromResult(BuyOutfits(new[] { item }, expectedPrice, item.paidPrice)); }
        public System.Threading.Tasks.Task<string> BuyCampaignCollection(int expectedPrice)
        {
            if (Campaign == null) return System.Threading.Tasks.Task.FromResult("No campaign is running.");
            if (HasPartialCampaignOutfit()) return System.Threading.Tasks.Task.FromResult("Sparks cannot buy part of a multi-piece collection; use the complete-collection price.");
            var missing = Campaign.outfits.Where(i => !OwnsCampaignOutfit(i.id)).ToArray(); if (missing.Length == 0) return System.Threading.Tasks.Task.FromResult("Already owned.");
            // Only outfits not yet fully owned are bought, at the price CompletionPrice derives
            // from which outfits are already owned.
            return System.Threading.Tasks.Task.FromResult(BuyOutfits(missing, expectedPrice, Campaign.CompletionPrice(OwnsCampaignOutfit)));
        }
        /// <summary>
        /// The sale window is checked against CampaignNow. The caller's expected price must equal
        /// the quote, and all pieces are merged into owned without duplicates.
        /// </summary>
        string BuyOutfits(Oddment[] outfits, int expectedPrice, int quotedPrice) { if (!Campaign.SaleOpen(CampaignNow)) return "This campaign has ended."; var price = quotedPrice; if (price <= 0 || expectedPrice != price) return "Price changed. Review the new total."; if (Profile.paidBalance < price) return "Not enough Sparks."; return Commit(p => { p.paidBalance -= price; p.owned = p.owned.Concat(outfits.SelectMany(OutfitPieces).Select(i => i.id)).Distinct().ToList(); }, "Campaign purchase complete."); }
        /// <summary>
        /// Removes every piece of every campaign outfit from owned; paidBalance is not refunded.
        /// </summary>
        public string ResetCampaignPreview() { if (Campaign == null) return "No campaign is running."; var ids = Campaign.outfits.SelectMany(OutfitPieces).Select(i => i.id).ToHashSet(); return Commit(p => p.owned.RemoveAll(ids.Contains), "Campaign test purchase reset."); }
    }
}
