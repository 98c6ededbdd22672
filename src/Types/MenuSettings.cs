using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Whether a region-accepted duel may go through the internet relay when its path is short.</summary>
    public static class BeaconDuel
    {
        public enum Options { Off, WhenShort, Always }
        const string Key = "Torrinex.Online.BeaconDuel.v1";
        public static readonly Dictionary<Options, string> Labels = new Dictionary<Options, string>
        {
            [Options.Off] = "Off", [Options.WhenShort] = "When short", [Options.Always] = "Always"
        };
        public static Options Setting
        {
            get => (Options)SavedChoice.Get(Key, Labels.Count, (int)Options.WhenShort);
            set => SavedChoice.Set(Key, Mathf.Clamp((int)value, 0, Labels.Count - 1));
        }
    }

    /// <summary>The options that change what a party plays (kept on this machine, used from the next party).</summary>
    public static class ModsSettings
    {
        public sealed class Toggle
        {
            readonly string key;
            readonly bool fallback;
            public Toggle(string key, bool fallback) { this.key = key; this.fallback = fallback; }
            public bool Get() => PlayerPrefs.GetInt(key, fallback ? 1 : 0) != 0;
            public void Set(bool value) { PlayerPrefs.SetInt(key, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>Duels between teammates.</summary>
        public static readonly Toggle DuelFriendlies = new Toggle("Torrinex.Mods.DuelFriendlies.v1", false);
    }

    /// <summary>The names the menus give the movement (control) models.</summary>
    public static class MovementModes
    {
        public static string Name(ControlScheme scheme) => scheme switch
        {
            ControlScheme.Stakes => "Stakes",
            ControlScheme.Freestyle => "Freestyle",
            ControlScheme.Impulse => "Impulse",
            ControlScheme.Hearth => "Hearth",
            ControlScheme.Intercept => "Intercept",
            ControlScheme.Classic => "Classic",
            ControlScheme.Cycle => "Rotation",
            _ => "Automatic",
        };
    }

    /// <summary>What the single-player side remembers between sessions, as JSON in PlayerPrefs.</summary>
    [Serializable]
    public sealed class SinglePlayerProgress
    {
        const string Key = "Torrinex.SinglePlayerProgress.v1";

        /// <summary>Ranked CPU games without the bot's maximum-authority speed assist.</summary>
        public bool RankedCpuAssistMaximumAuthoritySpeedKilled;

        public static SinglePlayerProgress Load()
        {
            string json = PlayerPrefs.GetString(Key, "");
            SinglePlayerProgress progress = null;
            if (json.Length > 0)
            {
                try { progress = JsonUtility.FromJson<SinglePlayerProgress>(json); }
                catch (ArgumentException) { }
            }
            return progress ?? new SinglePlayerProgress();
        }

        public void Save()
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(this));
            PlayerPrefs.Save();
        }
    }

    /// <summary>Where the playtest sign-up page lives: the game's backend (TORRINEX_BACKEND_URL), never a fixed host.</summary>
    public static class TestAccess
    {
        public const string PlaytestRoute = "/playtest";
        public static string PlaytestSignupUrl => Server.BaseUrl + PlaytestRoute;
    }

    /// <summary>What the Act One results story reports when a player leaves the first duel for local play.</summary>
    public static class ActOneResults
    {
        public const string Story = "Act One · the story so far";
    }
}
