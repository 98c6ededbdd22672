using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// The court's on-screen (IMGUI) look: its colours, text styles, filled panels, and words
    /// drawn straight over the view with a shadow so they read against the court.
    public static class CourtStyle
    {
        public static readonly Color Gold = new Color(0.96f, 0.78f, 0.36f);
        public static readonly Color Cream = new Color(0.96f, 0.92f, 0.82f);
        public static readonly Color Dim = new Color(0.78f, 0.76f, 0.70f, 0.8f);
        public static readonly Color Coral = new Color(0.95f, 0.45f, 0.38f);
        public static readonly Color Shade = new Color(0f, 0f, 0f, 0.45f);
        public static readonly Color Ink = new Color(0.08f, 0.09f, 0.12f);

        static readonly Dictionary<(int, bool, TextAnchor, bool), GUIStyle> styles = new Dictionary<(int, bool, TextAnchor, bool), GUIStyle>();
        static Font font;

        // The HUD font over the default skin's labels.
        public static void Apply()
        {
            font ??= Resources.Load<Font>("Fonts/Graph35-Regular_Lt");
            if (font != null) GUI.skin.font = font;
        }

        public static GUIStyle HudStyle(int size, bool bold, TextAnchor anchor, bool wrap = true)
        {
            var key = (size, bold, anchor, wrap);
            if (styles.TryGetValue(key, out GUIStyle style)) return style;
            style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, alignment = anchor, wordWrap = wrap, richText = true };
            style.normal.textColor = Cream;
            styles[key] = style;
            return style;
        }

        public static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        public static void Label(Rect rect, string text, int size, bool bold, TextAnchor anchor, Color? color)
        {
            GUIStyle style = HudStyle(size, bold, anchor);
            Color old = style.normal.textColor;
            style.normal.textColor = color ?? Cream;
            GUI.Label(rect, text, style);
            style.normal.textColor = old;
        }

        // A label with a dark shadow, for words over the court itself.
        public static void Word(Rect rect, string text, int size, bool bold, TextAnchor anchor, Color? color = null)
        {
            Rect shadow = rect;
            shadow.x += Mathf.Max(1f, size / 14f);
            shadow.y += Mathf.Max(1f, size / 14f);
            Label(shadow, text, size, bold, anchor, Shade);
            Label(rect, text, size, bold, anchor, color ?? Cream);
        }
    }
}
