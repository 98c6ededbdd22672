// Prints what the screen shows, as plain text: the visible UI text (uGUI Text and InputField contents of every
// active canvas, and this frame's IMGUI labels), top to bottom then left to right, one screen row a line.
// Markers: "> " before the text of the control selected in the EventSystem (or of a button drawn with an enabled
// focus outline, as the menu's dialogs show their focus), " (off)" after the text of a non-interactable control;
// an input field shows as [text] ("*" for passwords, "|" at the caret while it has focus) or, when empty, as
// [____] followed by its placeholder. Nothing is drawn: positions come from RectTransform.RootRect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorrinexPlayer
{
    static class ScreenPrint
    {
        const float RowTolerance = 8f;
        const int MaxLines = 100;

        sealed class Item
        {
            public string text;
            public float x, y;   // left edge and the middle of the line, in screen units (y up)
            public int order;    // canvas order, then hierarchy order: ties keep drawing order
            public bool selected;
        }

        public static string Capture()
        {
            var items = new List<Item>();
            var selectedGo = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            int order = 0;
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.isRootCanvas)
                .Select((c, i) => (c, i)).OrderBy(p => p.c.sortingOrder).ThenBy(p => p.i).Select(p => p.c).ToList();
            foreach (var canvas in canvases) Walk(canvas.transform, 1f, null, selectedGo, items, ref order);

            for (int i = 0; i < GUI.drawn.Count; i++)
            {
                var d = GUI.drawn[i];
                var r = new Rect(d.rect.x, Screen.height - d.rect.yMax, d.rect.width, d.rect.height);
                if (d.alpha > 0.01f) Add(items, TextGenerator.StripTags(d.text), r, 13, TextAnchor.UpperLeft, false, ref order);
            }

            // A menu that shows its focus by colour alone names it: mark the row whose text is its SelectedTitle.
            string focused = MenuFocus();
            if (focused != null && !items.Any(i => i.selected))
            {
                int hit = items.FindIndex(i => i.text == focused);
                if (hit >= 0) items[hit].selected = true;
            }
            var sorted = items.OrderByDescending(i => i.y).ThenBy(i => i.x).ThenBy(i => i.order).ToList();
            var lines = new List<string>();
            for (int i = 0; i < sorted.Count;)
            {
                var row = new List<Item> { sorted[i] };
                int j = i + 1;
                while (j < sorted.Count && sorted[i].y - sorted[j].y <= RowTolerance) row.Add(sorted[j++]);
                i = j;
                var sb = new StringBuilder();
                foreach (var item in row.OrderBy(r => r.x).ThenBy(r => r.order))
                {
                    if (sb.Length == 0) sb.Append(item.selected ? "> " : "  ");
                    else sb.Append(item.selected ? "   > " : "   ");
                    sb.Append(item.text);
                }
                lines.Add(sb.ToString());
            }
            var output = new StringBuilder("--- screen ---\n");
            foreach (var l in lines.Take(MaxLines)) output.Append(l).Append('\n');
            if (lines.Count > MaxLines) output.Append("  ... (" + (lines.Count - MaxLines) + " more lines)\n");
            return output.Append("--- end ---\n").ToString();
        }

        /// <summary>The title of the focused row of an open menu that exposes IsOpen and SelectedTitle, if any.</summary>
        static string MenuFocus()
        {
            foreach (var b in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                var type = b.GetType();
                var open = type.GetProperty("IsOpen");
                var title = type.GetProperty("SelectedTitle");
                if (open?.PropertyType != typeof(bool) || title?.PropertyType != typeof(string)) continue;
                try { if ((bool)open.GetValue(b)) return (string)title.GetValue(b); } catch (Exception) { }
            }
            return null;
        }

        /// <summary>Visits an active subtree, carrying the CanvasGroup alpha and the nearest clipping rectangle.</summary>
        static void Walk(Transform t, float alpha, Rect? clip, GameObject selectedGo, List<Item> items, ref int order)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) alpha = group.ignoreParentGroups ? group.alpha : alpha * group.alpha;
            if (alpha <= 0.001f) return;
            var nested = go.GetComponent<Canvas>();
            if (nested != null && !nested.enabled) return;

            var rt = t as RectTransform;
            if (rt != null && (go.GetComponent<RectMask2D>() is RectMask2D m2 && m2.enabled || go.GetComponent<Mask>() is Mask m && m.MaskEnabled()))
                clip = Intersect(clip, rt.RootRect);

            var field = go.GetComponent<InputField>();
            if (field != null && field.enabled && rt != null)
            {
                string shown;
                if (field.text.Length > 0)
                {
                    var s = field.DisplayText;
                    if (field.isFocused) s = s.Insert(Math.Min(field.caretPosition, s.Length), "|");
                    shown = "[" + s.Replace("\n", " / ") + "]";
                }
                else
                {
                    var hint = field.placeholder is Text p && p.enabled ? p.VisibleText.Trim() : "";
                    shown = (field.isFocused ? "[|____]" : "[____]") + (hint.Length > 0 ? " " + hint : "");
                }
                if (!field.IsInteractable()) shown += " (off)";
                int size = field.textComponent != null ? field.textComponent.fontSize : 14;
                if (Visible(rt.RootRect, clip))
                    Add(items, shown, rt.RootRect, size, TextAnchor.MiddleLeft, IsSelected(t, selectedGo), ref order);
            }

            var text = go.GetComponent<Text>();
            if (text != null && text.enabled && rt != null && !IsFieldPart(text) && text.color.a * alpha > 0.01f)
            {
                var visible = text.VisibleText;
                if (!string.IsNullOrWhiteSpace(visible) && Visible(rt.RootRect, clip))
                {
                    var owner = text.GetComponentInParent<Selectable>();
                    if (owner != null && !owner.IsInteractable()) visible = visible.TrimEnd() + " (off)";
                    Add(items, visible, rt.RootRect, text.fontSize, text.alignment, IsSelected(t, selectedGo) || Outlined(owner), ref order, text.lineSpacing);
                }
            }

            foreach (Transform child in t) Walk(child, alpha, clip, selectedGo, items, ref order);
        }

        /// <summary>A field's own text component and placeholder are printed through the field.</summary>
        static bool IsFieldPart(Text text)
        {
            for (var t = text.transform; t != null; t = t.parent)
                foreach (var f in t.gameObject.GetComponents<InputField>())
                    if (f.enabled && (f.textComponent == text || f.placeholder == text)) return true;
            return false;
        }

        static bool IsSelected(Transform t, GameObject selectedGo)
        {
            if (selectedGo == null) return false;
            for (; t != null; t = t.parent) if (t.gameObject == selectedGo) return true;
            return false;
        }

        /// <summary>A button focused by an outline rather than by the EventSystem.</summary>
        static bool Outlined(Selectable owner) =>
            owner is Button && owner.GetComponent<Outline>() is Outline outline && outline.enabled;

        static Rect? Intersect(Rect? a, Rect b)
        {
            if (a == null) return b;
            var r = a.Value;
            float xMin = Math.Max(r.xMin, b.xMin), yMin = Math.Max(r.yMin, b.yMin), xMax = Math.Min(r.xMax, b.xMax), yMax = Math.Min(r.yMax, b.yMax);
            return new Rect(xMin, yMin, Math.Max(0, xMax - xMin), Math.Max(0, yMax - yMin));
        }

        /// <summary>On the screen, and inside the clipping rectangle if any.</summary>
        static bool Visible(Rect r, Rect? clip)
        {
            if (r.xMax < 0 || r.xMin > Screen.width || r.yMax < 0 || r.yMin > Screen.height) return false;
            if (clip is Rect c && (r.xMax <= c.xMin || r.xMin >= c.xMax || r.yMax <= c.yMin || r.yMin >= c.yMax)) return false;
            return true;
        }

        /// <summary>One item per line of the text, placed in the rectangle by its alignment (line height 1.15 × size).</summary>
        static void Add(List<Item> items, string text, Rect rect, int fontSize, TextAnchor anchor, bool selected, ref int order, float lineSpacing = 1f)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).ToList();
            while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
            if (lines.Count == 0) return;
            float lineHeight = Math.Max(1, fontSize) * 1.15f * (lineSpacing > 0 ? lineSpacing : 1f);
            float block = lineHeight * lines.Count;
            int row = (int)anchor / 3, col = (int)anchor % 3;
            float top = row == 0 ? rect.yMax : row == 1 ? rect.center.y + block / 2 : rect.yMin + block;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Length == 0) continue;
                float width = lines[i].Length * Math.Max(1, fontSize) * 0.55f;
                float x = col == 0 ? rect.xMin : col == 1 ? rect.center.x - width / 2 : rect.xMax - width;
                items.Add(new Item { text = lines[i], x = x, y = top - lineHeight * (i + 0.5f), order = order++, selected = selected });
            }
        }
    }
}
