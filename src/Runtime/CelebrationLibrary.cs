/*
 * A catalogue asset that maps celebration ids to clips, with a player-enabled flag and an optional
 * required shop item for each entry. The static helpers work on a bundled instance loaded from
 * Resources and cached, returning null or empty when it is absent. Resolve underlies everything
 * else: an id resolves only when exactly one entry has it and that clip samples at time zero.
 * ResolvePlayer adds the enabled and ownership checks on top, Choices filters entries through it,
 * and Released and HasReleased check only the enabled flag.
 */
using System;
using UnityEngine;

namespace Torrinex
{
    public sealed class CelebrationLibrary : ScriptableObject
    {
        [Serializable] public sealed class Entry
        {
            public string id;
            public string title;
            public CelebrationClip clip;
            public bool playerEnabled;
            public string requiredItemId;
        }

        static CelebrationLibrary bundled;

        public Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Only a successful load is cached, so a missing asset is looked up again on each access.
        /// </summary>
        static CelebrationLibrary Bundled =>
            bundled != null ? bundled
                : bundled = Resources.Load<CelebrationLibrary>("TorrinexCelebrations");

        public static CelebrationClip Find(string id)
        {
            return Bundled != null ? Bundled.Resolve(id) : null;
        }

        public static CelebrationClip FindPlayerClip(string id, IShopInventory inventory)
        {
            return Bundled != null ? Bundled.ResolvePlayer(id, inventory) : null;
        }

        public static Entry[] PlayerChoices(IShopInventory inventory)
        {
            return Bundled != null ? Bundled.Choices(inventory) : Array.Empty<Entry>();
        }

        internal static CelebrationClip Released(string id)
        {
            var library = Bundled; var clip = library != null ? library.Resolve(id) : null;
            if (clip == null) return null;
            // Resolve has already ensured exactly one entry has this id. Required items are
            // ignored here.
            foreach (var entry in library.entries)
                if (entry?.id == id)
                    return entry.playerEnabled ? clip : null;
            return null;
        }

        /// <summary>
        /// True when at least one enabled entry resolves to a usable clip.
        /// </summary>
        internal static bool HasReleased {
            get {
                var library = Bundled;
                if (library?.entries == null) return false;
                foreach (var entry in library.entries)
                    if (entry != null && entry.playerEnabled &&
                        library.Resolve(entry.id) != null) return true;
                return false;
            }
        }

        public CelebrationClip ResolvePlayer(string id, IShopInventory inventory)
        {
            var clip = Resolve(id);
            if (clip == null || entries == null) return null;
            foreach (var entry in entries)
            {
                if (entry == null || entry.id != id) continue;
                if (!entry.playerEnabled) return null;
                // An entry with a required item needs an inventory with no Error whose owned list
                // contains that item. A null inventory leaves only the free entries.
                return string.IsNullOrEmpty(entry.requiredItemId)
                    || (inventory != null && string.IsNullOrEmpty(inventory.Error)
                        && inventory.Profile?.owned?.Contains(entry.requiredItemId) == true)
                    ? clip : null;
            }
            return null;
        }

        public Entry[] Choices(IShopInventory inventory)
        {
            var result = new System.Collections.Generic.List<Entry>();
            if (entries != null)
                foreach (var entry in entries)
                    if (entry != null && ResolvePlayer(entry.id, inventory) != null)
                        result.Add(entry);
            return result.ToArray();
        }

        public CelebrationClip Resolve(string id)
        {
            // Rejects empty ids and ids over 64 characters. Matching is ordinal, so case matters.
            if (string.IsNullOrEmpty(id) || id.Length > 64 || entries == null) return null;
            CelebrationClip clip = null; var matches = 0;
            foreach (var entry in entries)
                if (entry != null && string.Equals(entry.id, id, StringComparison.Ordinal))
                { matches++; clip = entry.clip; }
            // Two entries sharing an id give null even if both clips are valid.
            return matches == 1 && clip != null
                && clip.TrySample(0, out _, out _) ? clip : null;
        }
    }
}
