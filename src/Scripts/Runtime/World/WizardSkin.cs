/*
 * Holds a skin as three whole numbers (hue in degrees, tint and depth as percentages), stores it
 * as text and turns it into a display colour. Saved and Save share the static session value: in
 * batch mode it holds the saved skin in memory so PlayerPrefs is never touched, otherwise it is
 * cleared and PlayerPrefs is read and written. Color maps depth to Oklch lightness and tint to
 * chroma, and FromOklch lowers chroma by bisection until the Oklab conversion fits sRGB.
 */
using System;
using UnityEngine;

namespace Torrinex {
    [Serializable]
    public struct WizardSkin : IEquatable<WizardSkin> {
        /// <summary>
        /// Depth 0 gives lightness 0.34 and depth 100 gives 0.52; tint 100 gives chroma 0.075.
        /// </summary>
        public const float MinLightness = 0.34f;
        public const float MaxLightness = 0.52f;
        public const float MaxChroma = 0.075f;
        public static readonly WizardSkin Default = new WizardSkin(249, 58, 28);

        /// <summary>
        /// PresetName returns the first label whose skin matches, so Default, listed first, reports
        /// the first label.
        /// </summary>
        public static readonly (string label, WizardSkin skin)[] Presets = {
            (Strings.Get("hana_collector_1d0257cd"), Default),
            (Strings.Get("hana_collector_55479a81"), new WizardSkin(230, 18, 35)),
            (Strings.Get("hana_collector_17102f2d"), new WizardSkin(285, 70, 25)),
            (Strings.Get("hana_collector_bfb8d219"), new WizardSkin(335, 72, 23)),
            (Strings.Get("hana_collector_b7f6efa4"), new WizardSkin(35, 70, 37)),
            (Strings.Get("hana_collector_a2b62112"), new WizardSkin(70, 55, 25)),
            (Strings.Get("hana_collector_0abd1f1d"), new WizardSkin(135, 62, 32)),
            (Strings.Get("hana_collector_04ec9b77"), new WizardSkin(200, 75, 30)),
        };

        /// <summary>
        /// The constructor wraps hue into 0–359 and clamps tint and depth to 0–100.
        /// </summary>
        public int hue;
        public int tint;
        public int depth;

        public const string SaveKey = "Torrinex.Appearance.Skin.v1";

        static WizardSkin? session;
        public static event Action SavedChanged;

        /// <summary>
        /// A session value set by a batch-mode Save wins; batch mode without one gets Default;
        /// otherwise the stored text is parsed, and missing or malformed text yields Default.
        /// </summary>
        public static WizardSkin Saved {
            get {
                if (session.HasValue) {
                    return session.Value;
                }
                if (Application.isBatchMode) {
                    return Default;
                }
                return Parse(PlayerPrefs.GetString(SaveKey, Default.ToString()));
            }
        }

        public static void Save(WizardSkin skin) {
            if (Application.isBatchMode) {
                // Tests must leave no trace in the player's settings, even when they record.
                session = skin;
            } else {
                // Clearing the session makes the next Saved read the value just written to
                // PlayerPrefs.
                session = null;
                PlayerPrefs.SetString(SaveKey, skin.ToString());
                PlayerPrefs.Save();
                CloudSettings.NotifyChanged();
            }
            // Listeners are told in both branches, so batch-mode changes notify them too.
            SavedChanged?.Invoke();
        }

        public WizardSkin(int hue, int tint, int depth) {
            // Wraps out-of-range hues: -30 becomes 330, 725 becomes 5.
            this.hue = ((hue % 360) + 360) % 360;
            this.tint = Mathf.Clamp(tint, 0, 100);
            this.depth = Mathf.Clamp(depth, 0, 100);
        }

        public bool IsDefault => Equals(Default);

        /// <summary>
        /// For Default, depth 28 gives 0.34 + 0.18 × 0.28 ≈ 0.390, and tint 58 gives chroma 0.0435.
        /// </summary>
        public float Lightness => Mathf.Lerp(MinLightness, MaxLightness, depth / 100f);
        public float Chroma => MaxChroma * tint / 100f;

        /// <summary>
        /// The default skin skips the Oklch path and uses the palette's ShadowSkin colour.
        /// </summary>
        public Color Color => IsDefault ? WizardPalette.ShadowSkin : FromOklch(Lightness, Chroma, hue);

        // The pick is chroma-clamped rather than trusted: every hue at full tint still lands inside sRGB.
        public static Color FromOklch(float lightness, float chroma, float hueDegrees) {
            float low = 0f;
            float high = chroma;
            Vector3 linear;
            if (InGamut(lightness, chroma, hueDegrees, out linear)) {
                return Encode(linear);
            }
            // Keeps low in gamut and high outside it, halving the gap each step; from chroma 0.075
            // the final gap is about 3e-7.
            for (int i = 0; i < 18; i++) {
                float mid = (low + high) * 0.5f;
                if (InGamut(lightness, mid, hueDegrees, out Vector3 ignored)) {
                    low = mid;
                } else {
                    high = mid;
                }
            }
            // Recomputes linear for low, because the loop's last probe may have been out of gamut.
            InGamut(lightness, low, hueDegrees, out linear);
            return Encode(linear);
        }

        static bool InGamut(float L, float chroma, float hueDegrees, out Vector3 linearSrgb) {
            float a = chroma * Mathf.Cos(hueDegrees * Mathf.Deg2Rad);
            float b = chroma * Mathf.Sin(hueDegrees * Mathf.Deg2Rad);
            // Standard Oklab-to-LMS step, cubed, then LMS to linear sRGB; the 1e-4 tolerance
            // counts channels just past 0 or 1 as inside.
            float lc = Cube(L + 0.3963377774f * a + 0.2158037573f * b);
            float mc = Cube(L - 0.1055613458f * a - 0.0638541728f * b);
            float sc = Cube(L - 0.0894841775f * a - 1.2914855480f * b);
            linearSrgb = new Vector3(
                +4.0767416621f * lc - 3.3077115913f * mc + 0.2309699292f * sc,
                -1.2684380046f * lc + 2.6097574011f * mc - 0.3413193965f * sc,
                -0.0041960863f * lc - 0.7034186147f * mc + 1.7076147010f * sc);
            const float e = 0.0001f;
            return linearSrgb.x >= -e && linearSrgb.y >= -e && linearSrgb.z >= -e
                && linearSrgb.x <= 1f + e && linearSrgb.y <= 1f + e && linearSrgb.z <= 1f + e;
        }

        static float Cube(float value) => value * value * value;

        static Color Encode(Vector3 linearRgb) {
            return new Color(Srgb(linearRgb.x), Srgb(linearRgb.y), Srgb(linearRgb.z), 1f);
        }

        static float Srgb(float value) {
            // Clamps, then applies the sRGB transfer curve: linear below 0.0031308, a 1/2.4 power
            // above.
            value = Mathf.Clamp01(value);
            return value <= 0.0031308f ? 12.92f * value : 1.055f * Mathf.Pow(value, 1f / 2.4f) - 0.055f;
        }

        public override string ToString() =>
            hue.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.Get("hana_collector_333b17c3") +
            tint.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.Get("hana_collector_333b17c3") +
            depth.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static WizardSkin Parse(string text) => TryParse(text, out WizardSkin skin) ? skin : Default;

        public static bool TryParse(string text, out WizardSkin skin) {
            skin = Default;
            // The longest valid text is 11 characters: three 3-digit numbers and two separators.
            if (string.IsNullOrEmpty(text) || text.Length > 11) {
                return false;
            }
            string[] parts = text.Split('.');
            if (parts.Length != 3) {
                return false;
            }
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // NumberStyles.None admits digits only, so signs, spaces and empty parts fail;
            // out-of-range values are rejected here rather than wrapped or clamped as the
            // constructor would.
            const System.Globalization.NumberStyles none = System.Globalization.NumberStyles.None;
            if (!int.TryParse(parts[0], none, c, out int hue) || hue > 359 ||
                !int.TryParse(parts[1], none, c, out int tint) || tint > 100 ||
                !int.TryParse(parts[2], none, c, out int depth) || depth > 100) {
                return false;
            }
            skin = new WizardSkin(hue, tint, depth);
            return true;
        }

        public string PresetName {
            get {
                foreach ((string label, WizardSkin skin) in Presets) {
                    if (skin.Equals(this)) {
                        return label;
                    }
                }
                return null;
            }
        }

        public bool Equals(WizardSkin other) =>
            hue == other.hue && tint == other.tint && depth == other.depth;
        public override bool Equals(object obj) => obj is WizardSkin other && Equals(other);
        /// <summary>
        /// With tint and depth in 0–100, distinct skins get distinct hashes; Default gives (249 ×
        /// 101 + 58) × 101 + 28 = 2545935.
        /// </summary>
        public override int GetHashCode() => (hue * 101 + tint) * 101 + depth;
    }
}
