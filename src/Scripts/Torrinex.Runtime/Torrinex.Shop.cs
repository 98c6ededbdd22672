/*
 * Checks an online offer for a three-outfit collection bundle and builds a priced shop campaign
 * from it, and shows that campaign's preview artwork once it is ready. ShopCampaign.FromOffers
 * matches the collection and each of its outfits to offers that share one offer id. It checks
 * their revisions, time windows and prices, then returns a campaign or null. The campaign's price
 * helpers use the per-outfit prices written onto the outfits. ShopCampaignArt polls an
 * OddmentPreview each frame. The serializable classes hold shop item and store properties.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed class ShopCampaign
    {
        public string title;
        public Oddment product;
        public Oddment[] outfits;
        public int collectionPrice;
        public string startsAt;
        public string endsAt;

        public bool SaleOpen(DateTimeOffset now)
        {
            // Both bounds must parse; the start is inclusive and the end is exclusive.
            return DateTimeOffset.TryParse(startsAt, out var start) && DateTimeOffset.TryParse(endsAt, out var end) && now >= start && now < end;
        }

        public static ShopCampaign FromOffers(Oddment product, Oddment[] items, OnlineOddmentOffer[] offers, DateTimeOffset now)
        {
            // Only a collection with exactly three outfit ids can qualify.
            if (product?.shopBundle?.kind != ShopBundleKind.collection || product.shopBundle.outfitItemIds?.Length != 3) return null;
            var quote = offers?.FirstOrDefault(o => o.id == product.id);
            if (quote == null || quote.prices?.paid <= 0 || quote.bundleRevision != product.shopBundle.revision || quote.shopItemId != product.id) return null;
            var outfits = product.shopBundle.outfitItemIds.Select(id => items.FirstOrDefault(i => i.id == id)).ToArray();
            if (outfits.Any(i => i?.shopBundle?.kind != ShopBundleKind.outfit)) return null;
            // Each outfit's offer must carry the collection quote's offerId and match that
            // outfit's bundle revision and item id.
            var separate = outfits.Select(i => offers.FirstOrDefault(o => o.id == i.id && o.offerId == quote.offerId && o.bundleRevision == i.shopBundle.revision && o.shopItemId == i.shopBundle.itemId)).ToArray();
            if (separate.Any(o => !(o?.prices?.paid > 0))) return null;
            if (!DateTimeOffset.TryParse(quote.startsAt, out var starts) || !DateTimeOffset.TryParse(quote.endsAt, out var ends)) return null;
            // Narrows the sale window to the overlap of every offer's window, so the campaign runs
            // only while all four offers are live.
            foreach (var offer in separate)
            {
                if (!DateTimeOffset.TryParse(offer.startsAt, out var offerStarts) || !DateTimeOffset.TryParse(offer.endsAt, out var offerEnds)) return null;
                if (offerStarts > starts) starts = offerStarts;
                if (offerEnds < ends) ends = offerEnds;
            }
            if (now < starts || now >= ends) return null;
            var separateCosts = separate.Select(o => o.prices.paid).OrderByDescending(p => p).ToArray();
            // The quote must have no earned price. Its paid price must exceed the two dearest
            // outfits combined and stay below all three combined. With outfits at 500, 400 and
            // 300, only 901 to 1199 passes.
            if (quote.prices.earned != 0 || quote.prices.paid <= separateCosts.Take(2).Sum() || quote.prices.paid >= separateCosts.Sum()) return null;
            // Writes each outfit's price onto the Oddment objects taken from items, which changes
            // those shared objects.
            for (var i = 0; i < 3; i++) outfits[i].paidPrice = separate[i].prices.paid;
            return new ShopCampaign { title = product.title, product = product, outfits = outfits, collectionPrice = quote.prices.paid, startsAt = starts.ToString("O"), endsAt = ends.ToString("O") };
        }

        public int SeparatePrice => outfits.Sum(i => i.paidPrice);
        public int RemainingSeparatePrice(Func<string, bool> owns) => outfits.Where(i => !owns(i.id)).Sum(i => i.paidPrice);
        /// <summary>
        /// Owning the 500 outfit under a 1000 collection gives min(700, 1000 - 500) = 500.
        /// </summary>
        public int CompletionPrice(Func<string, bool> owns) => Math.Min(RemainingSeparatePrice(owns), Math.Max(0, collectionPrice - outfits.Where(i => owns(i.id)).Sum(i => i.paidPrice)));
    }

    public sealed class ShopCampaignArt : MonoBehaviour
    {
        public OddmentPreview preview;
        public RawImage image;
        public Text status;
        float started;
        int settled;

        void Awake() { started = Time.unscaledTime; }

        void Update()
        {
            if (preview?.Rig == null) return;
            var failed = preview.ArtworkFailed;
            var ready = preview.ArtworkReady;
            // Counts consecutive ready frames and resets to zero when the artwork is not ready.
            settled = ready ? settled + 1 : 0;
            image.enabled = settled >= 4;
            status.gameObject.SetActive(!image.enabled);
            // The retry text stays set once written, even if the artwork becomes ready later.
            if (failed || (!ready && Time.unscaledTime - started > 20f)) status.text = "3D preview will retry";
            // Disabling the component stops Update, so the image stays shown after this point.
            if (image.enabled) enabled = false;
        }
    }

    [Serializable]
    public sealed class ShopItemProperties
    {
        public int schema;
        public Oddment item;
        public ContentPackage package;
        public string bundleItemId;
        public ShopBundleProperties bundle;
        public ShopClaimProperties claim;
    }

    [Serializable]
    public sealed class ShopClaimProperties
    {
        public string kind;
    }

    [Serializable]
    public sealed class BundledItemProperties
    {
        public string itemId;
        public string slot;
        public string rarity;
    }

    [Serializable]
    public sealed class ShopStoreProperties
    {
        public ShopRotationProperties rotation;
        public string freeItemId;
        public ShopSpecialProperties special;
    }

    [Serializable]
    public sealed class ShopRotationProperties
    {
        public long rotatesAt;
    }
}
