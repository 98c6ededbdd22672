/*
 * Builds a fixed list of victory motions for one inventory and account revision: three classic
 * gestures numbered 0 to 2, then the player's celebration entries. Current reports whether the
 * list was built for the same inventory object and revision, At reads a slot of the current page,
 * and Next cycles the pages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // The classic victory emotes followed by the player's owned celebrations,
    // paged in groups of three.
    internal sealed class VictoryEmoteChoices
    {
        readonly IShopInventory inventory;
        readonly int accountRevision;
        readonly List<Choice> choices = new List<Choice>();

        public int Page { get; private set; }
        /// <summary>
        /// Ceiling of count divided by three: three classics plus four owned entries give (7 + 2) /
        /// 3 = 3 pages.
        /// </summary>
        public int Pages => (choices.Count + 2) / 3;
        public bool HasMore => Pages > 1;

        public VictoryEmoteChoices(IShopInventory source, int account)
        {
            inventory = source;
            accountRevision = account;
            choices.Add(new Choice(0, "Celebrate"));
            choices.Add(new Choice(1, "Dance"));
            choices.Add(new Choice(2, "Victory"));
            foreach (var entry in CelebrationLibrary.PlayerChoices(source)) choices.Add(new Choice(entry));
        }
        public bool Current(IShopInventory source, int account) =>
            ReferenceEquals(source, inventory) && accountRevision == account;
        /// <summary>
        /// Returns null past the list's end: with seven choices, page 2 slot 1 maps to index 7.
        /// </summary>
        public Choice At(int slot)
        {
            if (slot < 0 || slot >= 3 || Page * 3 + slot >= choices.Count) return null;
            return choices[Page * 3 + slot];
        }
        /// <summary>
        /// Owned entries are looked up again on each call, so a clip that is no longer owned
        /// becomes unavailable.
        /// </summary>
        public bool Available(Choice choice) =>
            choice != null && (choice.classic >= 0 ||
                (CelebrationLibrary.FindPlayerClip(choice.id, inventory) != null));
        /// <summary>
        /// Wraps from the last page back to page 0.
        /// </summary>
        public bool Next()
        {
            if (!HasMore) return false;
            Page = (Page + 1) % Pages;
            return true;
        }

        internal sealed class Choice
        {
            public readonly int classic;
            public readonly string id;
            public readonly string title;
            public Choice(int gesture, string label) { classic = gesture; title = label; }
            public Choice(CelebrationLibrary.Entry entry)
            {
                classic = -1; id = entry.id;
                title = string.IsNullOrWhiteSpace(entry.title) ? "Unnamed motion" : entry.title;
            }
        }
    }
}
