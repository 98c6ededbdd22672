namespace Torrinex
{
    // The names and texts the account copy of the settings (CloudSettings) uses.
    public static partial class GameConfiguration
    {
        public const string Empty = "";
        // The upload time, read back with DateTimeOffset.TryParse; lab draft ids.
        public const string Iso = "o", GuidFormat = "N";
        public const string LabDraftNote = "Physics draft from your account";

        // This device's sync state, kept per title and player: Cloud.<title>.<player>.<key>.
        public const string CloudPrefix = "Torrinex.Cloud.", ScopeSeparator = ".";
        public const string RevisionKey = "Revision", SyncedHashKey = "SyncedHash", LoserCopyKey = "Replaced";

        // What the settings dialog shows about the last sync.
        public const string StatusAsk = "Settings from another device are waiting for your choice";
        public const string StatusUpToDate = "Up to date with your account";
        public const string StatusPullFailed = "Could not read the settings saved to your account";
        public const string StatusLoadedFromAccount = "Loaded from your account";
        public const string StatusRestored = "Previous settings restored";
        public const string StatusSaved = "Saved to your account";

        // Further synced preference keys.
        public const string PreferencePrefix = "Torrinex.";
        // Prefix + SensitivityName is the controller aim sensitivity the Interface page sets.
        public const string SensitivityName = "ControllerAimSensitivity", FieldOfViewName = "FieldOfView";
        public const string ShowHudName = "ShowHud", ShowSpeedName = "ShowSpeed", ShowTimerName = "ShowTimer";
        public const string TargetFPSKey = "Torrinex.TargetFPS";
        public const string ControlBiasHKey = "Torrinex.ControlBias.Horizontal", ControlBiasHPKey = "Torrinex.ControlBias.HorizontalPad";
        public const string ControlBiasSKey = "Torrinex.ControlBias.Steps", ControlBiasSPKey = "Torrinex.ControlBias.StepsPad";
        public const string NozzleEffectsKey = "Torrinex.Nozzle.Effects", NozzleBehindPlayerKey = "Torrinex.Nozzle.BehindPlayer";
        public const string ColorPreferenceKey = "Torrinex.ColorPreference", CommunicationShowingKey = "Torrinex.Communication.Showing", ChatPanelKey = "Torrinex.ChatPanel";
    }
}
