using UnityEngine;

namespace Torrinex
{
    // Stores the admin-only hitbox overlay toggle.
    public static class HitboxPreference
    {
        /// <summary>
        /// Changing this key drops every previously stored setting.
        /// </summary>
        public const string Key = "Syrinor.ShowHitboxes.v1";

        // Session-only value. Batch runs must never persist a debug setting into the OS preferences.
        public static bool? Override;
        static bool Ephemeral => Application.isBatchMode;

        public static bool Enabled
        {
            // Override takes precedence over the admin check. Otherwise the value needs a
            // non-batch run, admin access and a stored nonzero value, and defaults to off.
            get => Override ?? (!Ephemeral && PlayerAccess.IsAdmin && PlayerPrefs.GetInt(Key, 0) != 0);
            set
            {
                // In batch mode the setter changes only the in-memory override.
                if (Ephemeral) { Override = value; return; }
                PlayerPrefs.SetInt(Key, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }
}
