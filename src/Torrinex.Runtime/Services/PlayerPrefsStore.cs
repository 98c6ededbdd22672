using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The Unity-backed production store. Keys pass through unchanged, except that text access to
    /// the trial-version record is routed to a Player ID-scoped key.
    /// </summary>
    public sealed class PlayerPrefsStore : ISettingsStore
    {
        /// <summary>
        /// Resolves the Player ID on every call, so the version record follows whichever player is
        /// signed in.
        /// </summary>
        private static string Route(string key)
            => key == TrialRecordSet.VersionsKey
                ? TrialRecordSet.VersionStorageKey(PlayFabAccount.Instance.PlayerId)
                : key;

        public bool Has(string key) => PlayerPrefs.HasKey(Route(key));
        public string Text(string key) => PlayerPrefs.GetString(Route(key), "");
        /// <summary>
        /// Numbers and whole numbers never pass through Route, so only text access to the versions
        /// key is redirected.
        /// </summary>
        public float Number(string key) => PlayerPrefs.GetFloat(key, 0f);
        public int Whole(string key) => PlayerPrefs.GetInt(key, 0);
        public void SetText(string key, string value) => PlayerPrefs.SetString(Route(key), value);
        public void SetNumber(string key, float value) => PlayerPrefs.SetFloat(key, value);
        public void SetWhole(string key, int value) => PlayerPrefs.SetInt(key, value);
        public void Save() => PlayerPrefs.Save();
    }
}
