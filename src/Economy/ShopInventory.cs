using System;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>
    /// What the shop and wardrobe pages read and ask of a store: the local preview purse
    /// (<see cref="OddmentStore"/>) or the account's cloud inventory (<see cref="PlayFabShopInventory"/>).
    /// Every answer is a message for the player; ownership and balances are the store's own.
    /// </summary>
    public interface IShopInventory
    {
        Oddment[] Items { get; }
        OddmentProfile Profile { get; }
        bool IsPreview { get; }
        bool Busy { get; }
        string Error { get; }
        event Action Changed;
        Oddment Find(string id);
        bool Owns(string id);
        bool Equipped(string id);
        /// <summary>Whether the item is on sale at <paramref name="now"/>.</summary>
        bool Available(Oddment item, DateTimeOffset now);
        Task<string> PurchaseAsync(string id);
        Task<string> EquipAsync(string id, bool wholeOutfit = false);
        Task<string> UnequipAsync(string id, bool wholeOutfit = false);
        Task<string> ClearLookAsync();
    }

    /// <summary>A store that can run the three-outfit campaign (<see cref="ShopCampaign"/>).</summary>
    public interface IShopCampaignInventory
    {
        ShopCampaign Campaign { get; }
        /// <summary>The clock the campaign's sale window is judged by.</summary>
        DateTimeOffset CampaignNow { get; }
        bool Owns(string id);
        bool OwnsCampaignOutfit(string id);
        Task<string> BuyCampaignOutfit(string id, int expectedPrice);
        Task<string> BuyCampaignCollection(int expectedPrice);
    }
}
