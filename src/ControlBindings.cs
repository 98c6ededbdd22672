/*
 * Keeps one input path per action and device, saved in PlayerPrefs under keys that depend on the
 * profile (normal or Stakes) and on the device (keyboard or pad). Path reads through the paths
 * cache and falls back to the default table for the current profile and device. Before reading,
 * Path runs two one-time migrations that rewrite saved values in place. Set, Restore, Reload and
 * UseStakesProfile change or clear the cache and bump Revision. Resolve turns a path into a
 * control on the matching device, and Value, Pressed and Label build on it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Torrinex {
    public static class ControlBindings {
        /// <summary>
        /// Free air roll wins if it is bound, or if Glide only is not. For example, an unbound
        /// FreeAirRoll with a bound GlideOnly gives GlideOnly, while both unbound gives
        /// FreeAirRoll.
        /// </summary>
        public static GameAction GlideAction(bool pad) {
            return !string.IsNullOrEmpty(Path(GameAction.FreeAirRoll, pad))
                || string.IsNullOrEmpty(Path(GameAction.GlideOnly, pad))
                    ? GameAction.FreeAirRoll : GameAction.GlideOnly;
        }
        const string Prefix = "Torrinex.Controls.v1.";
        const string NotBound = "";
        const string LeftShoulderDefault = "<Gamepad>/leftShoulder";
        const string StakesKeyboardFocus = "<Gamepad>/buttonWest";
        const string StakesPadFocus = "<Gamepad>/buttonEast";
        public const string StakesCameraMigrationKey = "Torrinex.Controls.v1.Stakes.CameraR3.v1";
        // The key families the bindings are saved under (Key below), as the cloud copy lists them.
        public const string KeyboardPrefix = Prefix + "Keyboard.", PadPrefix = Prefix + "Pad.";
        public const string KeyboardAlternatePrefix = Prefix + "Stakes.Keyboard.", ScrollModePrefix = Prefix + "Stakes.Pad.";
        // The one whole-number control key: the Stakes profile's camera move, done once.
        public const string CurrentSchemeKey = StakesCameraMigrationKey;
        // The pad button the hall book answers to.
        public const string Jump = "<Gamepad>/buttonNorth";
        /// <summary>
        /// This is set once MigrateFreeRoll has run outside the Stakes profile, and Reload clears
        /// it.
        /// </summary>
        static bool freeRollReady;
        public static bool StakesProfile { get; private set; }
        /// <summary>
        /// Revision goes up on every change to bindings or profile, so a reader can compare it with
        /// a stored value to see that labels or controls need refreshing.
        /// </summary>
        public static int Revision { get; private set; }
        /// <summary>
        /// Keys and defaults differ per profile, so the cache is dropped on a switch. Asking for
        /// the current profile changes nothing, not even Revision.
        /// </summary>
        public static void UseStakesProfile(bool stakes) {
            if (stakes == StakesProfile) return;
            StakesProfile = stakes; Revision++; Array.Clear(paths, 0, paths.Length);
        }
        /// <summary>
        /// For example, in the normal profile the pad binding for FreeAirRoll is stored under
        /// "Torrinex.Controls.v1.Pad.FreeAirRoll".
        /// </summary>
        static string Key(GameAction a, bool pad) =>
            Prefix + (StakesProfile ? "Stakes." : NotBound) + (pad ? "Pad." : "Keyboard.") + a;
        /// <summary>
        /// Runs only in the normal profile, and only if the pad FreeAirRoll key has never been
        /// saved. The flag is set before that check, so a saved key is not checked again. Saved
        /// keys with no value read as unbound here, not as their table defaults.
        /// </summary>
        static void MigrateFreeRoll() {
            if (freeRollReady || StakesProfile) return;
            freeRollReady = true;
            string target = Key(GameAction.FreeAirRoll, true);
            if (PlayerPrefs.HasKey(target)) return;
            // Replace only the current default.
            bool old = PlayerPrefs.GetString(Key(GameAction.RollLeft, true), NotBound) == LeftShoulderDefault;
            if (!old && PlayerPrefs.GetString(Key(GameAction.RollRight, true), NotBound) == LeftShoulderDefault)
                PlayerPrefs.SetString(Key(GameAction.RollRight, true), NotBound);
            PlayerPrefs.SetString(target, old ? NotBound : LeftShoulderDefault);
            PlayerPrefs.Save();
        }
        public static string Path(GameAction action, bool pad) {
            // Keep the retired AimLock binding disabled even when its old slot is occupied.
            if (StakesProfile && action == GameAction.AimLock) return NotBound;
            // Move an untouched default before its first lookup; a custom
            // binding or previously migrated profile is left alone.
            if (StakesProfile && pad && action == GameAction.Focus
                                  && !PlayerPrefs.HasKey(StakesCameraMigrationKey)) {
                string key = Key(action, true);
                // A missing key reads as the old buttonWest default, so both a never-saved slot
                // and an untouched saved default move to buttonEast. The flag is written either
                // way, so this block runs once.
                if (PlayerPrefs.GetString(key, StakesKeyboardFocus) == StakesKeyboardFocus)
                    PlayerPrefs.SetString(key, StakesPadFocus);
                PlayerPrefs.SetInt(StakesCameraMigrationKey, 1);
                PlayerPrefs.Save();
                // This clears the cached pad value so the lookup below rereads the migrated key.
                paths[(int)action, 1] = null;
            }
            // Runs before the lookup so the free-roll key it may write is what gets cached.
            MigrateFreeRoll();
            int controller = pad ? 1 : 0;
            // The ??= caches the first read, including an unbound "", which is not null. Each
            // default table must hold one entry per action in (int)action order, or this index
            // picks the wrong binding or overruns.
            return paths[(int)action, controller] ??= PlayerPrefs.GetString(
                    Key(action, pad),
                    (StakesProfile
                            ? pad ? StakesPadDefaults : StakesKeyboardDefaults
                            : pad ? PadDefaults : KeyboardDefaults)[(int)action]);
        }
        /// <summary>
        /// A null path is stored as unbound. Setting the Stakes pad Focus marks its migration done,
        /// so Path never overwrites a binding the player chose.
        /// </summary>
        public static void Set(GameAction action, bool pad, string path) {
            path ??= NotBound;
            if (StakesProfile && pad && action == GameAction.Focus)
                PlayerPrefs.SetInt(StakesCameraMigrationKey, 1);
            MigrateFreeRoll();
            Revision++;
            paths[(int)action, pad ? 1 : 0] = path;
            PlayerPrefs.SetString(Key(action, pad), path);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// This forces every binding to be reread from PlayerPrefs and lets the free-roll migration
        /// run again.
        /// </summary>
        public static void Reload() { Revision++; Array.Clear(paths, 0, paths.Length); freeRollReady = false; }
        /// <summary>
        /// This deletes the saved keys of the current profile for one device only, so later lookups
        /// fall back to the default tables. The migration flags are not cleared.
        /// </summary>
        public static void Restore(bool pad) {
            Revision++;
            foreach (var a in Actions) { paths[(int)a, pad ? 1 : 0] = null; PlayerPrefs.DeleteKey(Key(a, pad)); }
            PlayerPrefs.Save();
        }
        public static InputControl Resolve(GameAction action, Keyboard keys, Mouse mouse, Gamepad pad, bool controller) {
            string path = Path(action, controller);
            if (string.IsNullOrEmpty(path)) return null;
            // The pad side always uses the gamepad. On the other side, paths starting with
            // "<Keyboard>" go to the keyboard and all others go to the mouse. A missing device
            // gives null.
            InputControl device = controller ? pad : (path.StartsWith("<Keyboard>") ? (InputControl)keys : mouse);
            return device?.TryGetChildControl(path);
        }
        public static float Value(GameAction action, Keyboard keys, Mouse mouse, Gamepad pad, bool controller) {
            // ButtonControl derives from AxisControl, so buttons read as 0 to 1. A stick path such
            // as "<Gamepad>/leftStick" resolves to a stick control, not an axis, and gives 0, and
            // a negative axis reading also clamps to 0.
            return Resolve(action, keys, mouse, pad, controller) is AxisControl axis
                ? Mathf.Clamp01(axis.ReadUnprocessedValue()) : 0f;
        }
        public static bool Pressed(GameAction action, Keyboard keys, Mouse mouse, Gamepad pad, bool controller = false) {
            // True only in the frame the button went down. Axis and stick bindings never count.
            return Resolve(action, keys, mouse, pad, controller) is ButtonControl b && b.wasPressedThisFrame;
        }
        public static string Label(GameAction action, bool pad = false) {
            string path = Path(action, pad);
            if (path == NotBound) return "None";
            // Keyboard labels use the control's display name when it resolves. Otherwise they use
            // the text after the first slash, so "<Keyboard>/leftAlt" with no keyboard attached
            // shows "leftAlt".
            if (!pad) return Resolve(action, Keyboard.current, Mouse.current, null, false)?.displayName ?? path.Substring(path.IndexOf('/') + 1);
            return path switch {
                "<Gamepad>/dpad/up" => WizardInput.Button("DpadUp"),
                "<Gamepad>/buttonNorth" => WizardInput.Button("North"),
                "<Gamepad>/dpad/down" => WizardInput.Button("DpadDown"),
                "<Gamepad>/rightShoulder" => WizardInput.Button("RightShoulder"),
                LeftShoulderDefault => WizardInput.Button("LeftShoulder"),
                "<Gamepad>/dpad/left" => WizardInput.Button("DpadLeft"),
                "<Gamepad>/rightStickPress" => WizardInput.Button("RightStickPress"),
                "<Gamepad>/dpad/right" => WizardInput.Button("DpadRight"),
                StakesKeyboardFocus => InputPresentation.Name("<Gamepad>/start", InputPresentation.ControllerDevice),
                StakesPadFocus => InputPresentation.Name("<Gamepad>/select", InputPresentation.ControllerDevice),
                "<Gamepad>/rightTrigger" => InputPresentation.Name("<Gamepad>/rightTrigger", InputPresentation.ControllerDevice),
                "<Gamepad>/rightStick/down" => InputPresentation.Name("<Gamepad>/rightStick/down", InputPresentation.ControllerDevice),
                _ => path.Replace("leftStick", "L").Replace("rightStick", "R").Replace("<Gamepad>/", "")
            };
        }
        public static string ActionName(GameAction action, bool impulse, bool freestyle = false) {
            // Freestyle is checked first, so a freestyle Shove reads "Polarity" even when impulse
            // is set.
            if (freestyle && action == GameAction.Shove) return "Polarity";
            if (impulse && action == GameAction.Shove) return "Generate";
            if (impulse && action == GameAction.Surge) return "Hard surge";
            return Labels[(int)action];
        }
        public static string Hint(GameAction action) { return Label(action, InputPresentation.Controller); }
        /// <summary>
        /// Returns "" for an unbound action. Otherwise it lists every other action on the same
        /// device with the identical path, as ": A" or ": A, B". This reads Path for every action,
        /// which fills the cache for that device.
        /// </summary>
        public static string Shared(GameAction action, bool pad, bool freestyle = false) {
            string path = Path(action, pad); string held = NotBound;
            if (path == NotBound) return held;
            foreach (GameAction other in Enum.GetValues(typeof(GameAction)))
                if (other != action && Path(other, pad) == path)
                    held += (held == NotBound ? ": " : ", ") + ActionName(other, false, freestyle);
            return held;
        }
        /// <summary>
        /// Actions must stay declared above paths. Static initializers run in text order, so paths
        /// reads Actions.Length only after Actions is set.
        /// </summary>
        public static readonly GameAction[] Actions = (GameAction[])Enum.GetValues(typeof(GameAction));
        /// <summary>
        /// Column 0 holds keyboard paths and column 1 pad paths. A null entry means not yet read.
        /// </summary>
        static readonly string[,] paths = new string[Actions.Length, 2];
        /// <summary>
        /// Indexed by (int)action, so the order must match the enum.
        /// </summary>
        public static readonly string[] Labels = {
            "Forward", "Backward", "Left", "Right", "Jump", "Sneak", "Sprint", "Dash",
            "Glide", "Convert", "Examine", "Drift mode", "Impact", "Recenter", "Reverse",
            "Interact", "Consult", "Book-levitation", "Pitch up", "Pitch down", "Yaw left", "Yaw right",
            "Bank left", "Bank right", "Orbit left", "Orbit right", "Audit",
            "Lock target", "Glide only", "Free air roll"
        };
        /// <summary>
        /// Defaults for the normal profile's keyboard. An empty entry leaves the action unbound
        /// until the player sets it.
        /// </summary>
        static readonly string[] KeyboardDefaults = new string[] {
            "<Keyboard>/w", "<Keyboard>/s", "<Keyboard>/a", "<Keyboard>/d",
            NotBound, NotBound, NotBound, NotBound,
            "<Keyboard>/leftAlt", "<Keyboard>/enter", "<Keyboard>/5",
            "<Keyboard>/c", "<Mouse>/rightButton", "<Keyboard>/leftAlt", "<Keyboard>/f",
            "<Mouse>/leftButton", "<Keyboard>/r", "<Keyboard>/x",
            "<Keyboard>/upArrow", "<Keyboard>/downArrow", "<Keyboard>/leftArrow", "<Keyboard>/rightArrow",
            "<Keyboard>/q", "<Keyboard>/e", "<Keyboard>/n", NotBound, NotBound,
            NotBound, NotBound,
            "<Keyboard>/end"
        };
        static readonly string[] PadDefaults = new string[] {
            "<Gamepad>/leftStick", "<Gamepad>/leftStick", "<Gamepad>/leftStick",
            "<Gamepad>/leftStick", "<Gamepad>/buttonSouth", "<Gamepad>/leftStickPress",
            "<Gamepad>/leftTrigger", "<Gamepad>/rightTrigger",
            "<Gamepad>/dpad/up", "<Gamepad>/dpad/left", "<Gamepad>/dpad/down",
            NotBound, "<Gamepad>/rightStickPress",
            "<Gamepad>/dpad/right", "<Gamepad>/dpad/down", "<Gamepad>/rightShoulder",
            "<Gamepad>/buttonNorth", StakesPadFocus,
            "<Gamepad>/rightStick/up", "<Gamepad>/rightStick/down",
            "<Gamepad>/rightStick/left", "<Gamepad>/rightStick/right",
            "<Gamepad>/leftTrigger", "<Gamepad>/rightTrigger",
            LeftShoulderDefault, NotBound,
            NotBound, NotBound, NotBound,
            StakesKeyboardFocus
        };
        static readonly string[] StakesKeyboardDefaults = new string[] {
            "<Keyboard>/w", "<Keyboard>/s", "<Keyboard>/a", "<Keyboard>/d",
            NotBound, NotBound, NotBound, NotBound,
            "<Keyboard>/leftAlt", "<Keyboard>/enter", "<Keyboard>/5",
            "<Keyboard>/c", "<Mouse>/rightButton", "<Keyboard>/leftAlt", NotBound,
            "<Mouse>/leftButton", "<Keyboard>/r", NotBound,
            "<Keyboard>/upArrow", "<Keyboard>/downArrow", "<Keyboard>/leftArrow", "<Keyboard>/rightArrow",
            "<Keyboard>/q", "<Keyboard>/e", "<Keyboard>/n", "<Keyboard>/f", "<Keyboard>/tab",
            NotBound, NotBound,
            "<Keyboard>/end"
        };
        /// <summary>
        /// The Stakes defaults differ from the normal tables only in some slots. Path reads them
        /// whenever StakesProfile is on.
        /// </summary>
        static readonly string[] StakesPadDefaults = new string[] {
            "<Gamepad>/leftStick", "<Gamepad>/leftStick", "<Gamepad>/leftStick",
            "<Gamepad>/leftStick", "<Gamepad>/buttonSouth", "<Gamepad>/leftStickPress",
            "<Gamepad>/leftTrigger", "<Gamepad>/rightTrigger",
            "<Gamepad>/dpad/up", "<Gamepad>/dpad/left", "<Gamepad>/dpad/down",
            NotBound, "<Gamepad>/rightStickPress",
            "<Gamepad>/dpad/right", NotBound, "<Gamepad>/leftTrigger",
            StakesPadFocus, NotBound,
            "<Gamepad>/rightStick/up", "<Gamepad>/rightStick/down",
            "<Gamepad>/rightStick/left", "<Gamepad>/rightStick/right",
            NotBound, "<Gamepad>/rightTrigger",
            LeftShoulderDefault, "<Gamepad>/rightShoulder",
            "<Gamepad>/buttonNorth", NotBound, NotBound,
            StakesKeyboardFocus
        };
    }
}
