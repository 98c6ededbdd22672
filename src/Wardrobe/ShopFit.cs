using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One authored placement of a worn item: a placement signed for the item named by <see cref="id"/>.</summary>
    [Serializable] public sealed class ShopFitValue : SyrinorPlacement
    {
        public string id;
    }

    /// <summary>Per-item placement offsets of the wardrobe's catalog items (Resources "ShopFits").</summary>
    public static class ShopFit
    {
        [Serializable] private sealed class Table { public ShopFitValue[] fits; }

        private static Dictionary<string, ShopFitValue> fits;

        private static Dictionary<string, ShopFitValue> Fits
        {
            get
            {
                if (fits != null) return fits;
                fits = new Dictionary<string, ShopFitValue>();
                var text = Resources.Load<TextAsset>("ShopFits");
                var table = text != null ? JsonUtility.FromJson<Table>(text.text) : null;
                foreach (var fit in table?.fits ?? Array.Empty<ShopFitValue>())
                    if (fit != null && !string.IsNullOrEmpty(fit.id) && fit.Valid) fits[fit.id] = fit;
                return fits;
            }
        }

        /// <summary>Seats a worn part by its item's authored fit, if the item has one.</summary>
        public static void Apply(GameObject part, Oddment item)
        {
            if (part == null || item == null) return;
            if (Fits.TryGetValue(item.id ?? string.Empty, out var fit) ||
                item.catalogId != null && Fits.TryGetValue(item.catalogId, out fit))
                Apply(part.transform, fit);
        }

        /// <summary>Offsets, turns and scales a part by one valid fit.</summary>
        public static void Apply(Transform part, ShopFitValue fit)
        {
            if (part == null || fit == null || !fit.Valid) return;
            part.localPosition += new Vector3(fit.x, fit.y, fit.z);
            part.localRotation *= fit.Rotation;
            part.localScale *= fit.scale;
        }
    }
}
