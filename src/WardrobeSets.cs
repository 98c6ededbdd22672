/*
 * Decides which wardrobe items can be worn together: one item per equipment slot, up to MaxCharms
 * distinct charms, looks whose pieces equip and unequip as a group, and outfit-based exclusions.
 * The active outfit is the last worn item in the Dve slot, or Str.Ids.WitchNight if none is worn.
 * Equip and Unequip edit the caller's id list in place. Resolve and Normalize filter a saved
 * wardrobe down to a wearable one. ChangeHint returns the message for a choice without changing
 * anything. Equip, Unequip, FullyEquipped, Resolve, Normalize and ChangeHint each run inside a
 * CollectionAsset read snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrinex
{
    /// <summary>Canonical equip rules for one-look outfits and sovereign pieces.</summary>
    public static class WardrobeSets
    {
        public const int MaxCharms = 3;
        public const string SetHint = "Equips the whole outfit, including its hat.";
        public const string HatHint = "Yours to keep. Wear it with any outfit.";

        /// <summary>
        /// Compares mapped equipment slots, not raw slot strings, so every raw slot that maps to
        /// the accessory slot counts as a charm.
        /// </summary>
        public static bool IsCharm(Oddment item) => item != null && OddmentStore.EquipmentSlot(item.slot) == Str.Accessory.Slot;

        public static List<Oddment> OnePerSlot(IEnumerable<Oddment> items, bool keepFirst = false)
        {
            var pool = (items ?? Array.Empty<Oddment>()).Where(i => i != null).ToList();
            if (!keepFirst) pool.Reverse();
            var kept = new List<Oddment>();
            var slots = new HashSet<string>();
            var charms = new HashSet<string>();
            foreach (var item in pool)
            {
                // Charms are deduplicated by id and capped. With keepFirst false and charms
                // [a,b,c,d], the reversed walk keeps d, c and b and drops a.
                if (IsCharm(item)) { if (charms.Count < MaxCharms && charms.Add(item.id)) kept.Add(item); continue; }
                // Conflicts are found by mapped equipment slot, so two raw slots that map to the
                // same equipment slot exclude each other.
                if (slots.Add(OddmentStore.EquipmentSlot(item.slot))) kept.Add(item);
            }
            if (!keepFirst) kept.Reverse();
            return kept;
        }

        /// <summary>
        /// Ids that find cannot resolve become null and are filtered out by the item overload, so
        /// unknown ids silently drop from the result.
        /// </summary>
        public static List<string> OnePerSlot(IEnumerable<string> ids, Func<string, Oddment> find, bool keepFirst = false)
            => OnePerSlot((ids ?? Array.Empty<string>()).Select(find), keepFirst).Select(i => i.id).ToList();

        /// <summary>
        /// Unlike OnePerSlot, this counts a repeated charm id each time it appears. Ids that
        /// resolve to null are not counted.
        /// </summary>
        public static int CharmCount(IEnumerable<string> ids, Func<string, Oddment> find)
        {
            var count = 0;
            foreach (Oddment item in (ids ?? Array.Empty<string>()).Select(find))
                if (IsCharm(item)) count += 1;
            return count;
        }

        static readonly string[] sovereignSlots = { CastFields.Chapeau, CastFields.Bottoms, CastFields.Top, CastFields.Legs, CastFields.Dress, CastFields.Gloves, CastFields.Shoes };
        public static bool IsSovereignPiece(Oddment item) => item != null && IsSovereignPiece(item.id);
        /// <summary>
        /// A sovereign piece is recognised only by an id equal to ModePrefixes.Bundle followed by
        /// one of the listed slot names.
        /// </summary>
        public static bool IsSovereignPiece(string id) => id != null && sovereignSlots.Any(slot => id == ModePrefixes.Bundle + slot);
        /// <summary>
        /// Single throws unless the bundled entitlements hold exactly one item for each listed
        /// slot.
        /// </summary>
        public static Oddment[] SovereignPieces => sovereignSlots.Select(slot => SpecialEntitlements.Bundled().Single(i => i.id == ModePrefixes.Bundle + slot)).ToArray();

        /// <summary>
        /// Any exception from validation or loading becomes null, so a broken collection makes its
        /// item behave as a plain, non-set piece.
        /// </summary>
        static CollectionData Collection(Oddment item) { try { return CollectionAsset.ValidItem(item) ? CollectionAsset.Load(item) : null; } catch { return null; } }
        /// <summary>Stable identity for all pieces of one look.</summary>
        public static string SetKey(Oddment item)
            => item == null || item.slot == CastFields.Hat ? null : IsSovereignPiece(item) ? Str.LookWardrobe.Looks : Collection(item)?.wearingMode == CastFields.Look ? item.castAsset : null;

        /// <summary>
        /// Hat-slot items are never set pieces. All sovereign pieces share one key, and other items
        /// are keyed by castAsset when their collection's wearingMode is Look.
        /// </summary>
        public static bool IsSetPiece(Oddment item) => SetKey(item) != null;

        /// <summary>
        /// Pieces leaves out hat-slot entries, while EquipPieces includes them, and for sovereign
        /// pieces it appends the sovereign hat.
        /// </summary>
        public static Oddment[] Pieces(Oddment item) => IsSovereignPiece(item) ? SovereignPieces
            : SetKey(item) == null ? Array.Empty<Oddment>()
            : Collection(item).items.Where(i => i.slot != CastFields.Hat).Select(i => CollectionAsset.Piece(item, i)).ToArray();

        public static Oddment[] EquipPieces(Oddment item) => IsSovereignPiece(item) ? SovereignPieces.Append(SpecialEntitlements.Bundled().Single(i => i.id == Str.Ids.SovereignHat)).ToArray()
            : !IsSetPiece(item) ? Array.Empty<Oddment>()
            : Collection(item).items.Select(i => CollectionAsset.Piece(item, i)).ToArray();

        /// <summary>
        /// For a set piece, true only if every piece it would equip, hat included, is in the
        /// equipped list.
        /// </summary>
        public static bool FullyEquipped(Oddment item, IEnumerable<string> equipped) { using (CollectionAsset.BeginReadSnapshot()) { if (item == null) return false; var ids = equipped.ToHashSet(); return IsSetPiece(item) ? EquipPieces(item).All(i => ids.Contains(i.id)) : ids.Contains(item.id); } }

        /// <summary>Canonical reason a scene exclusion prevents wearing the item.</summary>
        public static string ExclusionReason(Oddment item, string outfit)
        {
            if (item == null) return null;
            // Checks run in order and the first matching rule supplies the message.
            if (item.slot == CastFields.Skirt && item.model == Str.Ids.Skirt && (outfit == Str.Ids.Outfit1 || outfit == Str.Ids.Posy)) return Str.Wardrobe.NeedsSkirt;
            if (item.recipe == Str.WardrobeShop.Recipe && outfit != Str.Ids.WitchNight) return Str.Wardrobe.NeedsPantsuit;
            if (item.id == Str.Outfits.Pirate && outfit == Str.Ids.Outfit1) return Str.Wardrobe.NoCutlassWithSkirt;
            if (item.id == Str.Outfits.Pirate && outfit == Str.Ids.Outfit2) return Str.Wardrobe.NoCutlassWithPantsuit;
            // Per-collection exclusions come from the collection entry whose slot matches the
            // item's slot.
            var exceptions = Collection(item)?.items.FirstOrDefault(i => i.slot == item.slot)?.excludedOutfits;
            return exceptions != null && exceptions.Contains(outfit) ? Str.Wardrobe.CannotWear : null;
        }

        /// <summary>
        /// Resolve applies this against the whole look, so when the pants are present the recipe
        /// items are dropped and the pants stay.
        /// </summary>
        static string RecipeConflict(Oddment item, IEnumerable<Oddment> look) => item?.recipe == Str.WardrobeShop.Recipe && look.Any(i => i?.id == Str.WardrobeShop.Pants) ? Str.WardrobeShop.RecipeConflict : null;

        /// <summary>Drops conflicting looks and impossible outfit pairs from a saved wardrobe, without changing equip rules.</summary>
        public static Oddment[] Resolve(IEnumerable<Oddment> source) { using (CollectionAsset.BeginReadSnapshot()) { Oddment[] look = (source ?? Array.Empty<Oddment>()).Where(i => i != null).ToArray(); look = OnePerSlot(look).ToArray(); string outfit = look.LastOrDefault(i => i.slot == CastFields.Dve)?.id ?? Str.Ids.WitchNight; return look.Where(i => ExclusionReason(i, outfit) == null && RecipeConflict(i, look) == null).ToArray(); } }

        /// <summary>Keeps already owned, recognized wardrobe entries without changing player choices.</summary>
        public static List<string> Normalize(IEnumerable<string> ids, Func<string, Oddment> find, Func<string, bool> owns) { using (CollectionAsset.BeginReadSnapshot()) return Resolve(ids.Where(id => owns(id) && find(id) != null).Select(find)).Select(i => i.id).ToList(); }

        /// <summary>
        /// Applies one equip choice. With wholeOutfit, a set piece replaces the wardrobe with all of its pieces.
        /// </summary>
        public static string Equip(List<string> ids, Oddment item, Func<string, Oddment> find, Func<string, bool> owns, bool wholeOutfit = false)
        {
            using (CollectionAsset.BeginReadSnapshot())
            {
            // Every rejection returns a message and leaves ids untouched. A null return means the
            // list was changed.
            if (item == null || !owns(item.id)) return Str.Wardrobe.NotOwned;
            if (wholeOutfit && IsSetPiece(item))
            {
                Oddment[] pieces = EquipPieces(item);
                // The whole look equips only if every piece is owned and resolvable. Otherwise
                // nothing changes, unlike the single-item path.
                if (!pieces.All(i => owns(i.id) && find(i.id) != null)) return IsSovereignPiece(item) ? Str.Wardrobe.MissingSovereignPieces : Str.Wardrobe.MissingSetPieces;
                ids.Clear();
                ids.AddRange(pieces.Select(i => i.id));
                return null;
            }
            // Equipping an outfit judges the item against itself. Anything else is judged against
            // the last worn outfit.
            string outfit = item.slot == CastFields.Dve ? item.id : ids.Select(find).LastOrDefault(i => i?.slot == CastFields.Dve)?.id ?? Str.Ids.WitchNight;
            var reason = ExclusionReason(item, outfit) ?? RecipeConflict(item, ids.Select(find));
            if (reason != null) return reason;
            // A new outfit is never refused for what is already worn. Worn items that it excludes
            // are removed instead.
            if (item.slot == CastFields.Dve) ids.RemoveAll(id => ExclusionReason(find(id), item.id) != null);
            // Equipping the pants removes recipe items, the counterpart of RecipeConflict refusing
            // recipe items while the pants are worn.
            if (item.id == Str.WardrobeShop.Pants) ids.RemoveAll(id => find(id)?.recipe == Str.WardrobeShop.Recipe);
            if (IsCharm(item))
            {
                ids.RemoveAll(id => id == item.id);
                List<string> kept = ids.Where(id => IsCharm(find(id))).ToList();
                // Evicts the oldest charms first. With [a,b,c], equipping d gives [b,c,d].
                // Re-equipping b gives [a,c,b], so b is only moved to the end.
                while (kept.Count >= MaxCharms) { ids.Remove(kept[0]); kept.RemoveAt(0); }
                ids.Add(item.id);
                return null;
            }
            // Clears every worn item in the same mapped equipment slot before adding the new one.
            ids.RemoveAll(id => OddmentStore.EquipmentSlot(find(id)?.slot) == OddmentStore.EquipmentSlot(item.slot));
            ids.Add(item.id);
            return null;
            }
        }

        /// <summary>
        /// Removes one item. With wholeOutfit, a set piece removes all of its pieces.
        /// </summary>
        public static void Unequip(List<string> ids, string id, Func<string, Oddment> find = null, bool wholeOutfit = false)
        {
            using (CollectionAsset.BeginReadSnapshot())
            {
            // Without find the item is null, so only exact matches of id are removed and the
            // whole-outfit branch is skipped.
            Oddment item = find?.Invoke(id);
            if (wholeOutfit && IsSetPiece(item))
            {
                // Removes every piece EquipPieces lists, including the hat, even if some were
                // equipped on their own.
                HashSet<string> pieces = EquipPieces(item).Select(i => i.id).ToHashSet();
                ids.RemoveAll(pieces.Contains);
                return;
            }
            ids.RemoveAll(other => other == id);
            }
        }

        /// <summary>Optional wardrobe hint for a selected card while another card is shown or worn.</summary>
        public static string ChangeHint(Oddment item, IEnumerable<string> equipped, Func<string, Oddment> find)
        {
            using (CollectionAsset.BeginReadSnapshot())
            {
            if (item == null) return null;
            Oddment[] worn = equipped.Select(find).Where(i => i != null).ToArray();
            string outfit = item.slot == CastFields.Dve ? item.id : worn.LastOrDefault(i => i.slot == CastFields.Dve)?.id ?? Str.Ids.WitchNight;
            string reason = ExclusionReason(item, outfit) ?? RecipeConflict(item, worn);
            if (reason != null) return reason;
            // These two checks report what Equip would remove on its own, so the player can be
            // warned before it happens.
            if (item.id == Str.WardrobeShop.Pants && worn.Any(i => i.recipe == Str.WardrobeShop.Recipe)) return Str.Wardrobe.BothPantsuits;
            if (item.slot == CastFields.Dve && worn.Any(i => ExclusionReason(i, item.id) != null)) return Str.Wardrobe.CannotWithItem;
            // A charm that is already worn gets no count hint, because equipping it again only
            // reorders it.
            if (IsCharm(item) && !worn.Any(i => i.id == item.id))
            {
                int count = worn.Count(IsCharm);
                // At the cap the message embeds the MaxCharms number. Below it, worn charms pick
                // Str.Common.Other or Str.Common.Item depending on whether more than one is worn.
                if (count >= MaxCharms) return string.Concat(Str.Wardrobe.MaxCharms, MaxCharms, Str.Wardrobe.MaxCharmsEnd);
                if (count > 0) return string.Concat(Str.Wardrobe.AvoidSlot, count > 1 ? Str.Common.Other : Str.Common.Item, Str.Wardrobe.BothSlot);
            }
            return null;
            }
        }
    }
}
