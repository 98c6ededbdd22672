using System;
using UnityEngine;

namespace Torrinex
{
    // The name tags over the other wizards: one JSON text in the player prefs (the account copy
    // carries it whole; Reload picks up a copy pulled from the account).
    public static class NameTagPreferences
    {
        public const string Key = "Torrinex.NameTags.v1";

        [Serializable]
        sealed class Values
        {
            public bool shown = true;
            public float size = 1f, opacity = 1f;
        }

        static Values current;
        static Values Current => current ??= Load();

        public static bool Shown
        {
            get => Current.shown;
            set { Current.shown = value; Save(); }
        }
        public static float Size
        {
            get => Current.size;
            set { Current.size = Clamp(value, .5f, 1.5f, 1f); Save(); }
        }
        public static float Opacity
        {
            get => Current.opacity;
            set { Current.opacity = Clamp(value, .1f, 1f, 1f); Save(); }
        }

        public static void Reload() { current = null; }

        static Values Load()
        {
            var values = new Values();
            string json = PlayerPrefs.GetString(Key, "");
            if (!string.IsNullOrEmpty(json))
            {
                try { JsonUtility.FromJsonOverwrite(json, values); }
                catch (ArgumentException) { values = new Values(); }
            }
            values.size = Clamp(values.size, .5f, 1.5f, 1f);
            values.opacity = Clamp(values.opacity, .1f, 1f, 1f);
            return values;
        }

        static void Save()
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(Current));
            PlayerPrefs.Save();
        }

        static float Clamp(float value, float min, float max, float fallback) =>
            float.IsFinite(value) ? Mathf.Clamp(value, min, max) : fallback;
    }
}
