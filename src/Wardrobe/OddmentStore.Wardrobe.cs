using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torrinex
{
    public sealed partial class OddmentStore
    {
        /// <summary>The slot of flight trails.</summary>
        public const string Trails = CosmeticSlots.Magic;

        /// <summary>Wears the item, or takes it off when it is already worn.</summary>
        public string Toggle(string id) => Equipped(id) ? Unequip(id) : Equip(id);

        /// <summary>Wears every piece of a set in one save, by the wardrobe's rules.</summary>
        public Task<string> EquipSet(Oddment[] set)
        {
            if (set == null || set.Length == 0) return Task.FromResult("Acquire it first.");
            var next = new List<string>(Profile.equipped);
            foreach (var piece in set)
            {
                var error = WardrobeSets.Equip(next, piece == null ? null : Find(piece.id), Find, Owns);
                if (error != null) return Task.FromResult(error);
            }
            return Task.FromResult(Commit(p => p.equipped = next, "Outfit worn."));
        }

        /// <summary>Dresses in a whole costume, or puts it away when it is fully worn.</summary>
        public Task<string> EquipCostume(Oddment costume)
        {
            if (costume == null) return Task.FromResult("Acquire it first.");
            return Task.FromResult(WardrobeSets.FullyEquipped(costume, Profile.equipped)
                ? Unequip(costume.id, true)
                : Equip(costume.id, true));
        }
    }
}
