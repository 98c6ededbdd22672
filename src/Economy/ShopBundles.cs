using System;
using System.Linq;

namespace Torrinex
{
    /// <summary>The bundle block of a catalog row's display properties (ShopItemProperties.bundle).</summary>
    [Serializable]
    public sealed class ShopBundleProperties
    {
        public string kind, itemId, minClient, outfitItemId;
        public string[] outfitItemIds;
    }

    /// <summary>
    /// The trusted catalog bundle an oddment is sold as (ShopCatalog): an outfit's eight pieces, or a collection's
    /// three outfits. The catalog ids are what a purchase grants; revision is the row's DisplayVersion.
    /// </summary>
    public sealed class ShopOutfitBundle
    {
        public string kind, itemId, catalogId, revision;
        public string[] catalogIds, slots, titles, outfitItemIds;

        /// <summary>The outfit's pieces cut from the item's own package, one per bundled slot, for a preview.</summary>
        public Oddment[] Preview(Oddment item)
        {
            if (slots == null || slots.Length == 0 || !CollectionAsset.ValidItem(item)) return new[] { item };
            return slots.Select((slot, i) => CollectionAsset.Piece(item, new CollectionItem
            { slot = slot, title = titles != null && i < titles.Length ? titles[i] : null })).ToArray();
        }
    }
}
