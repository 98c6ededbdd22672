using System;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class PlayerGift
    {
        /// <summary>The type of a gift of currency (amount of currency); any other gift is an item.</summary>
        public const string CurrencyReward = "currency";
        public string id, type, itemId, currency, name, image, message;
        public int amount;
        public long createdAt, readAt;
    }
    [Serializable]
    public sealed class PlayerGiftList { public PlayerGift[] gifts = Array.Empty<PlayerGift>(); }
    [Serializable]
    internal sealed class GiftReadRequest { public string id; }
}
