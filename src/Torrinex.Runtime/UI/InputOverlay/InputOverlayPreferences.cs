/*
 * Keeps the input overlay's settings in Unity PlayerPrefs, with every key built from one prefix.
 * Each value is clamped both when read and when written, so bad stored data still yields a usable
 * setting. Every setter calls PlayerPrefs.Save right away. Device turns the stored template into a
 * prompt device and falls back to InputPresentation.Device otherwise.
 */
using UnityEngine;

namespace Torrinex {
    public static class InputOverlayPreferences {
        /// <summary>
        /// Every key is built from this prefix, so changing it leaves earlier saved settings
        /// unread.
        /// </summary>
        public const string Prefix = "Torrinex.InputOverlay.v1.";

        public static bool Shown {
            get => PlayerPrefs.GetInt(Prefix + "Shown", 0) != 0;
            set { PlayerPrefs.SetInt(Prefix + "Shown", value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public static InputOverlayTemplate Template {
            // A stored int outside 0..3, for example 7, is clamped to 3 before the enum cast.
            get => (InputOverlayTemplate)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Template", 0), 0, 3);
            set { PlayerPrefs.SetInt(Prefix + "Template", Mathf.Clamp((int)value, 0, 3)); PlayerPrefs.Save(); }
        }
        public static InputOverlayCorner Corner {
            get => (InputOverlayCorner)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Corner", 0), 0, 3);
            set { PlayerPrefs.SetInt(Prefix + "Corner", Mathf.Clamp((int)value, 0, 3)); PlayerPrefs.Save(); }
        }
        public static float Size {
            // For example, a stored 2.0 reads as 1.4, and a stored NaN reads as the fallback 1.
            get => ClampFinite(PlayerPrefs.GetFloat(Prefix + "Size", 1f), .65f, 1.4f, 1f);
            set { PlayerPrefs.SetFloat(Prefix + "Size", ClampFinite(value, .65f, 1.4f, 1f)); PlayerPrefs.Save(); }
        }
        public static float Opacity {
            get => ClampFinite(PlayerPrefs.GetFloat(Prefix + "Opacity", .9f), .35f, 1f, .9f);
            set { PlayerPrefs.SetFloat(Prefix + "Opacity", ClampFinite(value, .35f, 1f, .9f)); PlayerPrefs.Save(); }
        }

        // Prefs and tampering can contain NaN/Infinity.  Mathf.Clamp leaves NaN NaN.
        static float ClampFinite(float value, float min, float max, float fallback) => float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);

        /// <summary>
        /// Any value not listed, including the automatic template, gets the automatic text.
        /// </summary>
        public static string TemplateName(InputOverlayTemplate template) => template switch {
            InputOverlayTemplate.PlayStation => InputText.OverlayTemplatePlayStation,
            InputOverlayTemplate.Xbox => InputText.OverlayTemplateXbox,
            InputOverlayTemplate.KeyboardMouse => InputText.OverlayTemplateKeyboardMouse,
            _ => InputText.OverlayTemplateAutomatic
        };

        /// <summary>
        /// Bottom-right is the default case, so it also covers any corner value not listed.
        /// </summary>
        public static string CornerName(InputOverlayCorner corner) => corner switch {
            InputOverlayCorner.BottomLeft => InputText.OverlayBottomLeft,
            InputOverlayCorner.TopRight => InputText.OverlayTopRight,
            InputOverlayCorner.TopLeft => InputText.OverlayTopLeft,
            _ => InputText.OverlayBottomRight
        };

        /// <summary>
        /// Read fresh from the stored Template on each access, so a changed template takes effect
        /// on the next read.
        /// </summary>
        public static PromptDevice Device => Template switch {
            InputOverlayTemplate.PlayStation => PromptDevice.PlayStation5,
            InputOverlayTemplate.Xbox => PromptDevice.Xbox,
            InputOverlayTemplate.KeyboardMouse => PromptDevice.Keyboard,
            _ => InputPresentation.Device
        };
    }
}
