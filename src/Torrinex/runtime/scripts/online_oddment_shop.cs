/*
 * Tracks one shop purchase of an oddment, from a validated request to the decision on whether it
 * was delivered or can be dropped. Create checks that the item, the server offer and the currency
 * agree, then fixes the expected price and a fresh request id. Arguments turns that record into
 * the request payload. Delivered checks the inventory to see whether the purchase landed, and
 * DefinitiveRefusal decides which failed replies end it. The remaining serializable types carry
 * offer, price, reply and shop listing data.
 */
namespace Torrinex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using PlayFab.EconomyModels;

    [Serializable]
    public sealed class PendingOddmentPurchase
    {
        public string playerId, itemId, shopItemId, requestId, currency;
        public string offerId, bundleRevision, bundleKind;
        public string[] grantCatalogIds;
        public int expectedPrice;

        public static PendingOddmentPurchase Create(string player, Oddment item, OnlineOddmentOffer offer, string currency)
        {
            // The offer must describe this same item, and the currency must be one of the three
            // known kinds.
            if (item == null || offer?.id != item.id || currency != CurrencyKind.Legume && currency != CurrencyKind.Grain && currency != CurrencyKind.Free)
                throw new InvalidDataException("invalid oddment purchase");
            // For a bundle item, the offer's revision and shop item id must both match the item's
            // bundle.
            if (item.shopBundle != null &&
                (offer.bundleRevision != item.shopBundle.revision || offer.shopItemId != item.shopBundle.itemId))
                throw new InvalidDataException("invalid oddment bundle");
            bool free = currency == CurrencyKind.Free;
            // A free claim is allowed only for a non-bundle offer that passes IsFreeClaim; a paid
            // currency is refused for any offer flagged freeClaim.
            if (free ? !offer.IsFreeClaim || item.shopBundle != null : offer.freeClaim)
                throw new InvalidDataException("invalid free oddment claim");
            // Grain takes prices.paid, and the other paid currency takes prices.earned, falling
            // back to price. For example, with prices null and price 50, a Legume purchase expects
            // 50, while a Grain purchase gets 0 and is rejected below.
            int expected = free ? 0 : currency == CurrencyKind.Grain ? offer.prices?.paid ?? 0
                : offer.prices?.earned ?? offer.price;
            if (!free && expected <= 0) throw new InvalidDataException("invalid oddment price");
            // Each Create call makes a new request id. The shop item id falls back to the item id
            // for non-bundle items.
            return new PendingOddmentPurchase { playerId = player, itemId = item.id,
                shopItemId = item.shopBundle?.itemId ?? item.id, requestId = Guid.NewGuid().ToString(),
                currency = currency, expectedPrice = expected, offerId = offer.offerId,
                bundleKind = item.shopBundle?.kind,
                bundleRevision = item.shopBundle == null ? null : offer.bundleRevision,
                grantCatalogIds = item.shopBundle?.catalogIds.ToArray() };
        }

        public Dictionary<string, object> Arguments()
        {
            var args = new Dictionary<string, object>
            {
                [ OnlineResult.Key.itemId ] = shopItemId ?? itemId,
                [ OnlineResult.Key.requestId ] = requestId,
                [ OnlineResult.Key.expectedPrice ] = expectedPrice
            };
            // A record with a null currency is sent as Legume.
            args[OnlineResult.Key.currency] = currency ?? CurrencyKind.Legume;
            if (!string.IsNullOrEmpty(offerId)) args[OnlineResult.Key.offerId] = offerId;
            if (!string.IsNullOrEmpty(bundleRevision)) args[OnlineResult.Key.bundleRevision] = bundleRevision;
            return args;
        }

        // A single item is delivered once owned; a bundle only once every one of its
        // distinct catalog grants is held in the inventory.
        public bool Delivered(IEnumerable<InventoryItem> inventory, IEnumerable<string> owned)
        {
            // A record with no bundle revision is a single item, so it only needs to appear in the
            // owned list.
            if (string.IsNullOrEmpty(bundleRevision)) return owned.Contains(itemId);
            HashSet<string> held = inventory.Where(r => r.Amount > 0).Select(r => r.Id).ToHashSet();
            // A collection bundle grants three ids per slot; with 4 slots that is 12. Other
            // bundles grant one id per slot.
            int expected = bundleKind == ShopBundleKind.collection ? 3 * CollectionAsset.Slots.Length
                : CollectionAsset.Slots.Length;
            // The grants must have exactly the expected count, contain no duplicates, and each be
            // held with a positive amount.
            return grantCatalogIds?.Length == expected && grantCatalogIds.Distinct().Count() == grantCatalogIds.Length &&
                grantCatalogIds.All(held.Contains);
        }

        // Refusal codes after which the purchase can safely be abandoned.
        public static bool DefinitiveRefusal(OddmentPurchaseReply reply)
        {
            // A null or successful reply is never a definitive refusal.
            return reply != null && !reply.success && new[] { OddmentError.insufficient,
                OddmentError.legumeInsufficient, OddmentError.grainInsufficient, OddmentError.unauthorized,
                OddmentError.adChargeInvalid, OddmentError.adWindowNotOpen, OddmentError.adExpired,
                OddmentError.adOwnedByOther, OddmentError.adDailyCapReached, OddmentError.bundleMismatch,
                OddmentError.freeBalanceInvalid, OddmentError.offerUnavailable }.Contains(reply.code);
        }
    }

    [Serializable]
    public sealed class OddmentPurchaseReply
    {
        public bool success; public string code;
    }

    [Serializable]
    public sealed class OddmentPrices
    {
        public int paid, earned;
    }

    [Serializable]
    public sealed class OnlineOddmentOffer
    {
        public string id, shopItemId, startsAt, endsAt, offerId, bundleRevision;
        public int price; public OddmentPrices prices, regularPrices; public bool freeClaim;

        /// <summary>
        /// A free claim needs every price at zero, an offer id, no bundle revision, and a shop item
        /// id that is empty or equal to id.
        /// </summary>
        public bool IsFreeClaim =>
            freeClaim && price == 0 && (prices?.earned ?? 0) == 0 && (prices?.paid ?? 0) == 0 &&
            !string.IsNullOrEmpty(offerId) && string.IsNullOrEmpty(bundleRevision) &&
            (string.IsNullOrEmpty(shopItemId) || shopItemId == id);
    }

    [Serializable]
    public sealed class OnlineOddmentShop
    {
        public string serverTime; public string[] stores, withdrawn; public OnlineOddmentOffer[] offers;
    }
}
