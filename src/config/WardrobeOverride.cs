/*
 * Lets a verified admin turn on an override that unlocks cosmetics and loads admin casts as
 * wearable items. SetEnabled clears the cast list and raises Changed right away. When turning off,
 * it refreshes the shop inventory and returns. When turning on, it may fetch up to 24 casts from
 * the cloud service, raises Changed again, refreshes the inventory, and returns a status message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>
    /// Admin-only switch that unlocks every cosmetic and lists admin casts as
    /// wearable items.
    /// </summary>
    public static class WardrobeOverride
    {
        private static readonly List<Oddment> casts = new List<Oddment>();

        public static bool Enabled { get; private set; }

        /// <summary>
        /// Checks admin status on every read, so Active turns false if admin verification is lost
        /// even while Enabled stays true.
        /// </summary>
        public static bool Active => Enabled && PlayFabAccount.Instance.VerifiedAdmin;

        public static IReadOnlyList<Oddment> Casts => casts;

        public static event Action Changed;

        public static async Task<string> SetEnabled(bool on)
        {
            // Only enabling needs admin status; turning the override off is always allowed.
            if (on && !PlayFabAccount.Instance.VerifiedAdmin)
                return "Only verified admins can use the wardrobe override.";
            Enabled = on;
            casts.Clear();
            // Raised before any await, so listeners see the cleared list immediately.
            Changed?.Invoke();
            if (!on)
            {
                if (OddmentStore.Current is PlayFabShopInventory store)
                    await store.RefreshAsync();
                return "Wardrobe override off.";
            }
            string status = "Wardrobe override on.";
            if (SyrinorCloud.Enabled)
            {
                try
                {
                    AdminCastList list = await SyrinorCloud.Json<AdminCastList>("adminCasts", new CastingAssetRequest());
                    AdminCast[] found = list?.casts ?? Array.Empty<AdminCast>();
                    // Only the first 24 casts in the list are loaded.
                    foreach (AdminCast cast in found.Take(24))
                    {
                        try
                        {
                            Oddment item = await SyrinorCloud.PublicItem(cast.id);
                            item.title = "Cast: "
                                + (string.IsNullOrWhiteSpace(cast.incantation) ? cast.id.Substring(0, 8) : cast.incantation);
                            casts.Add(item);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    status = status + " " + casts.Count.ToString() + " casts loaded.";
                }
                catch (Exception e)
                {
                    status = status + " Casts unavailable: " + e.Message;
                }
            }
            // Raised a second time so listeners see the loaded casts.
            Changed?.Invoke();
            if (OddmentStore.Current is PlayFabShopInventory inventory)
                await inventory.RefreshAsync();
            return status;
        }

        /// <summary>
        /// Clears the override without refreshing the shop inventory.
        /// </summary>
        public static void Reset()
        {
            Enabled = false;
            casts.Clear();
            Changed?.Invoke();
        }

        [Serializable]
        public sealed class AdminCast
        {
            public string id;
            public string incantation;
            public long created;
        }

        [Serializable]
        public sealed class AdminCastList
        {
            public AdminCast[] casts;
        }
    }
}
