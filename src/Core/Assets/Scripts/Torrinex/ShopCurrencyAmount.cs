/*
 * Lays out a price row by hand, placing an optional prefix label, a currency icon and the amount
 * text from left to right every frame. Refresh measures the texts' preferred widths and the icon's
 * art aspect and writes the total to a LayoutElement so a parent layout can size the row. It then
 * positions the children inside the row's rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed class ShopCurrencyAmount : MonoBehaviour
    {
        public Text amount, prefix;
        public ShopCurrencyIcon icon;
        public bool centered;
        public float padding;
        LayoutElement sizing;

        void LateUpdate() { Refresh(); }

        public void Refresh()
        {
            if (amount == null || icon == null) return;
            // The LayoutElement is found or added once, then cached.
            if (sizing == null) sizing = gameObject.GetComponent<LayoutElement>();
            if (sizing == null) sizing = gameObject.AddComponent<LayoutElement>();
            // With fontSize 20 the icon is 23 high and, for an art aspect of 1, 23 wide. A number
            // 30.2 wide rounds up to 32, so with no prefix the content is 23 + 6 + 32 = 61 wide,
            // and with padding 4 the preferred width is 69.
            float size = amount.fontSize * 1.15f, iconWidth = size * icon.ArtAspect;
            float prefixWidth = prefix != null ? Mathf.Ceil(prefix.preferredWidth) + 13f : 0, numberWidth = Mathf.Ceil(amount.preferredWidth) + 1f;
            float width = prefixWidth + iconWidth + 6 + numberWidth;
            sizing.preferredWidth = width + padding * 2;
            // Reports the current height back, so the layout sizes only the width.
            sizing.preferredHeight = ((RectTransform)transform).rect.height;
            // A centered row splits the leftover width evenly on both sides; otherwise the content
            // starts after the left padding.
            float left = centered ? (((RectTransform)transform).rect.width - width) * 0.5f : padding;
            // The prefix slot is 13 wider than its text but the label gets 12 less than the slot,
            // leaving a 12-unit gap before the icon.
            if (prefix != null) Place(prefix.rectTransform, left, prefixWidth - 12, amount.fontSize * 1.8f);
            Place(icon.rectTransform, left + prefixWidth, iconWidth, size, 1);
            Place(amount.rectTransform, left + prefixWidth + iconWidth + 6, numberWidth, amount.fontSize * 1.8f);
        }

        internal static void Place(RectTransform rect, float x, float w, float h, float y = 0)
        {
            // Anchors and pivot sit at the parent's left middle, so x is measured from the left
            // edge and y shifts from the vertical center.
            rect.anchorMin = rect.anchorMax = new Vector2(0, 0.5f);
            rect.pivot = new Vector2(0, 0.5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
        }
    }
}
