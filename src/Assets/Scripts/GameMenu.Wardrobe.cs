/*
 * Builds the icon-plus-amount currency display used by the shop and wallet rows.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrinex {
    public sealed partial class GameMenu {
        /// <summary>
        /// Adds a ShopCurrencyAmount to the row. It creates an icon 1.15 times the font size (24
        /// gives 27.6), an overflowing amount label and an optional verb prefix, then calls Refresh
        /// to lay them out. It returns the amount label so callers can change the number later.
        /// </summary>
        Text CurrencyAmount(RectTransform row, bool sparks, string value, int size, Color ink, string verb = null, bool centered = false, float padding = 0f) {
            ShopCurrencyAmount mark = row.gameObject.AddComponent<ShopCurrencyAmount>();
            mark.centered = centered; mark.padding = padding;
            mark.icon = CurrencyIcon(row, 0f, 0f, sparks, size * 1.15f, false);
            mark.amount = Label(row, value, 0f, 0f, 1f, ChipHeight, size, ink, true, TextAnchor.MiddleLeft); mark.amount.horizontalOverflow = HorizontalWrapMode.Overflow;
            if (verb != null) { mark.prefix = Label(row, verb, 0f, 0f, 1f, ChipHeight, size, ink, true, TextAnchor.MiddleLeft); mark.prefix.horizontalOverflow = HorizontalWrapMode.Overflow; }
            mark.Refresh(); return mark.amount;
        }
    }
}
