/*
 * Holds collector settings, which are loaded once from a resource and clamped, plus the parallel
 * recipe tables and a nine-slot collector wall snapshot. Draft builds a local collector item from
 * indices into those tables, and Valid checks an item against the same tables. Sanitize uses Valid
 * to rebuild an incoming wall: valid items become stripped synced copies, and any other item is
 * replaced by the local store's item with the same id, unless that item is a local draft.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class CollectorSettings
    {
        public int bindingCost = 120;
        public float showcaseSeconds = 6;

        public static CollectorSettings Current => current ?? (current = Load());
        static CollectorSettings current;

        static CollectorSettings Load()
        {
            var asset = Resources.Load<TextAsset>("wizocHHi-Collectors");
            // If the resource is missing, the defaults 120 and 6 are used; both values are then
            // clamped, so bindingCost 250000 becomes 100000 and showcaseSeconds -2 becomes 0.
            var loaded = asset == null ? new CollectorSettings() : JsonUtility.FromJson<CollectorSettings>(asset.text);
            loaded.bindingCost = Mathf.Clamp(loaded.bindingCost, 0, 100000);
            loaded.showcaseSeconds = Mathf.Clamp(loaded.showcaseSeconds, 0, 15);
            return loaded;
        }
    }

    public static class CollectorRecipes
    {
        public const string Scepter = "wrench", Bloom = "dustplate", Kite = "radiogem", Narwhal = "crossedspoons";
        /// <summary>
        /// Keys, Names, Colors and Materials are parallel arrays indexed 0 to 4.
        /// </summary>
        public static readonly string[] Keys = { Scepter, Bloom, Kite, Narwhal, "cleanerhalo" };
        public static readonly string[] Names = { "Besmeurde moersleutel", "Dikke duisterdisk", "Piepende radiosteen", "Gekruiste lepelfakkels", "Magische stofniethalo" };
        public static readonly string[] Colors = { "#FF9AA8", "#36414A", "#35D6CD", "#E3B04B", "#C13BFF" };
        public static readonly string[] Materials = { "Zacht matglas", "Spiegelchroom", "Galaktisch glas", "Goud mét brandkrocfakkel", "Drot mét magische glitter" };

        /// <summary>
        /// color must be exactly six characters and parse once "#" is prepended, so "FF9AA8" passes
        /// and "#FF9AA8" fails; prefab and model must be empty.
        /// </summary>
        public static bool Valid(Oddment item) =>
            item != null && Keys.Contains(item.recipe) && item.slot == "collector" &&
            item.color != null && item.color.Length == 6 && ColorUtility.TryParseHtmlString("#" + item.color, out _) &&
            item.variation >= 0 && item.variation <= 2 &&
            string.IsNullOrEmpty(item.prefab) && string.IsNullOrEmpty(item.model);

        /// <summary>
        /// Out-of-range indices are clamped, so shape 9 picks the fifth key and name, and motion -1
        /// gives variation 0; the colour loses its "#" so that Valid accepts it.
        /// </summary>
        public static Oddment Draft(int shape, int material, int motion, string inscription) => new Oddment {
            id = "lokaal-gailager-" + Guid.NewGuid().ToString("N"),
            title = Names[Mathf.Clamp(shape, 0, 4)],
            recipe = Keys[Mathf.Clamp(shape, 0, 4)],
            color = Colors[Mathf.Clamp(material, 0, 4)].TrimStart('#'),
            slot = "collector",
            variation = Mathf.Clamp(motion, 0, 2),
            inscription = Clean(inscription, 180),
            description = "Een Local Collector Draft met daadwerkelijke code-gerenderd materiaal uit lege rooms.",
            rarity = "lokaal"
        };

        /// <summary>
        /// Control characters are removed before truncating, so the length limit counts only the
        /// characters that are kept.
        /// </summary>
        public static string Clean(string value, int length = Syrinoring.PromptLength) => new string((value ?? string.Empty).Where(c => !char.IsControl(c)).Take(length).ToArray());
    }

    [Serializable]
    public sealed class CollectorWallSnapshot
    {
        public string id;
        public string owner;
        public int color;
        public Oddment[] items = new Oddment[9];

        public static CollectorWallSnapshot Local()
        {
            var snapshot = new CollectorWallSnapshot();
            // Outside preview, the wall comes from CollectibleCloud when it is enabled; otherwise
            // an empty snapshot with nine null slots is returned.
            if (!OddmentStore.Current.IsPreview) return CollectibleCloud.Enabled ? CollectibleCloud.LocalWall() : snapshot;
            var store = OddmentStore.Local;
            snapshot.color = store.Profile.wallColor;
            for (var slot = 0; slot < 9; slot++)
                snapshot.items[slot] = store.Owns(store.Profile.wall[slot]) ? store.Find(store.Profile.wall[slot]) : null;
            return snapshot;
        }

        public static CollectorWallSnapshot Sanitize(CollectorWallSnapshot source)
        {
            // Returns null for a missing array or one whose length is not nine.
            if (source?.items == null || source.items.Length != 9) return null;
            // Colour is clamped to 0 to 4; id and owner are not copied.
            var result = new CollectorWallSnapshot { color = Mathf.Clamp(source.color, 0, CollectorRecipes.Materials.Length - 1) };
            for (var slot = 0; slot < 9; slot++) {
                var item = source.items[slot];
                if (item == null) continue;
                if (CollectorRecipes.Valid(item))
                    result.items[slot] = new Oddment {
                        id = "synced-collector-" + slot, title = "Net-Local Draft", slot = "collector", recipe = item.recipe,
                        color = item.color, variation = item.variation
                    };
                else {
                    var local = OddmentStore.Local.Find(item.id);
                    // Invalid items are kept only when the local store knows the id and it is not
                    // a local draft; otherwise the slot stays null.
                    if (local != null && !local.id.StartsWith("lokaal-gailager-")) result.items[slot] = local;
                }
            }
            return result;
        }
    }
}
