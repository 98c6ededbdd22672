/*
 * Tracks cosmetics unlocked by achievement flags and assembles the item catalog. ReadVictory and
 * ReadChampion parse JSON state into static flags and report whether the flags changed. Grants
 * checks an item id against those flags, and an active wardrobe override unlocks every non-empty
 * id. Bundled loads the extra catalog resources once and caches them; Catalog joins the main
 * resource with them on every call.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Cosmetics granted by special achievements rather than purchase.
    /// </summary>
    public static class SpecialEntitlements
    {
        public const string DevVictoryKey = "devVictory";
        public const string DevVictoryItem = "dev-victory.charm";
        public const string ChampionKey = "championRegalia";
        public const string SovereignPrefix = "hollow-sovereign.";
        public const string SovereignHat = "hollow-sovereign.hat";

        private const string CatalogPath = "Oddments";
        private static readonly string[] BundledCatalogs =
        {
            "Catalogs/bundled-1", "Catalogs/bundled-2", "Catalogs/bundled-3"
        };

        /// <summary>
        /// Null until the first Bundled call, then reused for the rest of the process.
        /// </summary>
        private static Oddment[] bundled;

        public static bool BeatDeveloper { get; private set; }
        public static bool ChampionRegalia { get; private set; }
        public static bool ChampionHat { get; private set; }

        /// <summary>Reads the victory state; returns whether it changed.</summary>
        public static bool ReadVictory(string json)
        {
            bool earned = false;
            try
            {
                // Null JSON is read as an empty object, giving false. Any exception is swallowed,
                // also leaving false.
                earned = JsonUtility.FromJson<VictoryState>(json ?? "{}")?.earned ?? false;
            }
            catch
            {
            }
            // Compared before overwriting, so callers learn whether the flag changed.
            bool changed = earned != BeatDeveloper;
            BeatDeveloper = earned;
            return changed;
        }

        public static Oddment[] Bundled()
        {
            if (bundled == null)
            {
                // Missing resources are skipped, and a catalog that parses to null contributes no
                // items.
                bundled = BundledCatalogs
                    .Select(path => Resources.Load<TextAsset>(path))
                    .Where(t => t != null)
                    .SelectMany(t => JsonUtility.FromJson<OddmentCatalog>(t.text)?.items ?? Array.Empty<Oddment>())
                    .ToArray();
            }
            return bundled;
        }

        public static Oddment[] Catalog()
        {
            // The main catalog resource is loaded and parsed again on each call; only the bundled
            // part is cached.
            return JsonUtility.FromJson<OddmentCatalog>(Resources.Load<TextAsset>(CatalogPath).text).items
                .Concat(Bundled())
                .ToArray();
        }

        /// <summary>Reads the champion state; returns whether it changed.</summary>
        public static bool ReadChampion(string json)
        {
            ChampionState state = null;
            try
            {
                // Empty JSON leaves state null, clearing both champion flags. Only
                // ArgumentException is swallowed here.
                if (!string.IsNullOrEmpty(json))
                    state = JsonUtility.FromJson<ChampionState>(json);
            }
            catch (ArgumentException)
            {
            }
            bool regalia = state != null && state.regalia;
            bool hat = state != null && state.hat;
            bool changed = regalia != ChampionRegalia || hat != ChampionHat;
            ChampionRegalia = regalia;
            ChampionHat = hat;
            return changed;
        }

        /// <summary>
        /// Resets all three flags, including the developer victory. Unlike the Read methods, it
        /// reports no change.
        /// </summary>
        public static void ClearChampion()
        {
            BeatDeveloper = false;
            ChampionHat = false;
            ChampionRegalia = false;
        }

        public static bool Grants(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // The override is checked before any id-specific rule, so it grants every non-empty
            // id.
            if (WardrobeOverride.Active) return true;
            if (id == DevVictoryItem) return BeatDeveloper;
            // The hat is granted by either champion flag. Other ids with the sovereign prefix need
            // regalia alone.
            if (id == SovereignHat) return ChampionHat || ChampionRegalia;
            return id.StartsWith(SovereignPrefix, StringComparison.Ordinal) && ChampionRegalia;
        }

        [Serializable]
        private sealed class VictoryState
        {
            public bool earned;
        }

        [Serializable]
        private sealed class ChampionState
        {
            public bool regalia;
            public bool hat;
        }
    }
}
