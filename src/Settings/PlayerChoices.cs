using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // The few-option choices of the Interface, Privacy and Controls pages, each saved in the
    // player prefs by number and cycled from the page.
    static class SavedChoice
    {
        public static int Get(string key, int count, int fallback = 0) => Mathf.Clamp(PlayerPrefs.GetInt(key, fallback), 0, count - 1);
        public static int Set(string key, int value) { PlayerPrefs.SetInt(key, value); PlayerPrefs.Save(); return value; }
        public static int Cycle(string key, int count, bool forward, int fallback = 0) =>
            Set(key, (Get(key, count, fallback) + (forward ? 1 : count - 1)) % count);
    }

    // How other players' names are shown.
    public static class DisplayNames
    {
        const string Key = "Torrinex.Interface.DisplayNames.v1";
        public static readonly string[] Labels = { "Names", "Names and titles", "Hidden" };
        public static int Setting => SavedChoice.Get(Key, Labels.Length);
        public static void Cycle(bool forward) => SavedChoice.Cycle(Key, Labels.Length, forward);
    }

    // Which notices pop up during play.
    public static class AlertPreferences
    {
        const string Key = "Torrinex.Interface.Alerts.v1";
        public static readonly string[] Labels = { "All", "Important only", "None" };
        public static int Setting => SavedChoice.Get(Key, Labels.Length);
        public static void Cycle(bool forward) => SavedChoice.Cycle(Key, Labels.Length, forward);
    }

    // Whether the screen may sleep while the game is open; applied at start and when focus changes.
    public static class KeepAwake
    {
        public enum Options { Off, WhileFocused, Always }
        const string Key = "Torrinex.Interface.KeepAwake.v1";
        // Unity's SleepTimeout.NeverSleep and SleepTimeout.SystemSetting.
        const int NeverSleep = -1, SystemSetting = -2;
        public static readonly Dictionary<Options, string> Labels = new Dictionary<Options, string>
        {
            [Options.Off] = "Off", [Options.WhileFocused] = "While in front", [Options.Always] = "Always"
        };
        public static Options Setting
        {
            get => (Options)SavedChoice.Get(Key, Labels.Count, (int)Options.WhileFocused);
            set { SavedChoice.Set(Key, Mathf.Clamp((int)value, 0, Labels.Count - 1)); Apply(); }
        }
        static void Apply()
        {
            Options setting = Setting;
            Screen.sleepTimeout = setting == Options.Always || setting == Options.WhileFocused && Application.isFocused
                ? NeverSleep : SystemSetting;
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start()
        {
            Application.focusChanged -= Focus;
            Application.focusChanged += Focus;
            Apply();
        }
        static void Focus(bool focused) => Apply();
    }

    // The Bug Reports choice is the player's consent to send crash reports (Diagnostics.Send).
    public static class BugReportPreferences
    {
        public static readonly string[] Labels = { "Off", "Send" };
        public static int Setting => Diagnostics.Send ? 1 : 0;
        public static void Cycle(bool forward) => Diagnostics.Send = !Diagnostics.Send;
    }

    // Admin diagnostics: performance and network details on screen.
    public static class DiagnosticsMode
    {
        const string Key = "Torrinex.Interface.Diagnostics.v1";
        public static readonly string[] Labels = { "Off", "Performance", "Performance and network" };
        public static int Setting => PlayerAccess.IsAdmin ? SavedChoice.Get(Key, Labels.Length) : 0;
        public static void Cycle(bool forward) => SavedChoice.Cycle(Key, Labels.Length, forward);
    }

    // Who can see the player on the leaderboards (kept with the account copy of the settings).
    public static class LeaderboardPrivacyPreferences
    {
        public const string Key = "Torrinex.Privacy.Leaderboards.v1";
    }

    public static class LeadAudience
    {
        public static readonly string[] Labels = { "Everyone", "Friends", "Only me" };
        public static int Setting => SavedChoice.Get(LeaderboardPrivacyPreferences.Key, Labels.Length);
        public static void Cycle(bool forward) => SavedChoice.Cycle(LeaderboardPrivacyPreferences.Key, Labels.Length, forward);
    }

    // Whether other players see the player's name.
    public static class NameAudience
    {
        const string Key = "Torrinex.Privacy.Names.v1";
        public static readonly string[] Labels = { "Everyone", "Friends", "Nobody" };
        public static int Setting => SavedChoice.Get(Key, Labels.Length);
        public static void Cycle(bool forward) => SavedChoice.Cycle(Key, Labels.Length, forward);
    }

    // Who can invite the player to a party.
    public static class PartyInvites
    {
        public enum Options { Everyone, Friends, Nobody }
        const string Key = "Torrinex.Privacy.PartyInvites.v1";
        public static readonly Dictionary<Options, string> Labels = new Dictionary<Options, string>
        {
            [Options.Everyone] = "Everyone", [Options.Friends] = "Friends", [Options.Nobody] = "Nobody"
        };
        public static Options Setting
        {
            get => (Options)SavedChoice.Get(Key, Labels.Count);
            set => SavedChoice.Set(Key, Mathf.Clamp((int)value, 0, Labels.Count - 1));
        }
    }

    // Help locking on to the ember.
    public static class SoftLockAssist
    {
        const string Key = "Torrinex.Controls.SoftLock.v1";
        public static readonly string[] Labels = { "Off", "Light", "Strong" };
        public static int Setting => SavedChoice.Get(Key, Labels.Length, 1);
        public static void Cycle(bool forward) => SavedChoice.Cycle(Key, Labels.Length, forward, 1);
    }

    // Controller rumble: the camera preferences' switch, which the court's impacts read.
    public static class ControllerRumble
    {
        public static readonly string[] Labels = { "On", "Off" };
        public static int Setting => Settings.rumble ? 0 : 1;
        public static void Cycle(bool forward)
        {
            CameraPreferences settings = Settings;
            settings.rumble = !settings.rumble;
            settings.Save();
        }
        // The local wizard's live copy when a world is running, else the saved one.
        static CameraPreferences Settings
        {
            get
            {
                Courtyard world = Object.FindFirstObjectByType<Courtyard>();
                return world != null && world.LocalWizard != null && world.LocalWizard.view != null
                    ? world.LocalWizard.view.Settings : CameraPreferences.Load();
            }
        }
    }

    // The line from the wizard to its target.
    public static class ConnectionLine
    {
        const string Key = "Torrinex.Controls.ConnectionLine.v1";
        public static readonly string[] Labels = { "Shown", "Hidden" };
        public static int Setting => SavedChoice.Get(Key, Labels.Length);
        public static void Cycle(bool forward) => SavedChoice.Cycle(Key, Labels.Length, forward);
    }

    // The Controls page's switch for the input overlay, whose page holds the rest.
    public static class InputOverlay
    {
        public static readonly string[] Labels = { "Off", "On" };
        public static int Setting => InputOverlayPreferences.Shown ? 1 : 0;
        public static void Cycle(bool forward) => InputOverlayPreferences.Shown = !InputOverlayPreferences.Shown;
    }
}
