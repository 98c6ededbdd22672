/*
 * Tracks whether the player last used a gamepad or the mouse and keyboard, and which gamepad
 * family the prompts should be drawn for, then turns action tokens and control names into labels
 * for that family. Poll runs once per frame, scanning every gamepad for a real button press or a
 * stick newly crossing a wide deadzone, and the mouse and keyboard for any activity. A gamepad use
 * stores activePad and its family from Identify and Resolve. Device and ControllerDevice read that
 * shared state, and ControllerStyle lets the saved override or a shown overlay template replace
 * the detected family. Controls, Name and PadControl are pure string mappings between action
 * tokens, controls and labels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Torrinex
{
    // Shows the prompts for the device the player is actually using.
    public static partial class InputPresentation
    {
        /// <summary>
        /// Time.frameCount of the last Poll that did work; -1 can never equal a frame count, so the
        /// first call always runs.
        /// </summary>
        private static int frame = -1;
        /// <summary>
        /// Per deviceId, whether either stick was past the deadzone at the previous poll, so Poll
        /// reacts to the crossing rather than to a held stick.
        /// </summary>
        private static readonly Dictionary<int, bool> stickHeld = new Dictionary<int, bool>();

        /// <summary>
        /// Set only by Poll; true while controller prompts are shown.
        /// </summary>
        private static bool controller;
        /// <summary>
        /// The last pad with fresh input; it is kept after a switch to keyboard, so returning to
        /// the same pad reuses its cached family.
        /// </summary>
        private static Gamepad activePad;

        /// <summary>
        /// Family resolved when activePad was chosen, reused by ControllerDevice instead of
        /// identifying again.
        /// </summary>
        private static PromptDevice activeFamily;

        public static bool Controller { get { return controller; } }

        // The pointer only moves focus when it has genuinely moved, and it
        // must move further while a controller is in use.
        public static bool PointerCanFocus(Vector2 delta) { return delta.sqrMagnitude > (controller ? 9f : 0.01f); }
        /// <summary>
        /// Keyboard whenever controller is false, whatever the override says.
        /// </summary>
        public static PromptDevice Device { get { return controller ? ControllerDevice : PromptDevice.Keyboard; } }

        public static PromptDevice ControllerDevice
        {
            get
            {
                // Falls back to Gamepad.current when no pad is remembered or the remembered one
                // has been removed.
                Gamepad pad = activePad != null && activePad.added ? activePad : Gamepad.current;

                // Only the remembered pad uses the cached family; any other pad is identified
                // afresh and resolved against all connected pads, with a report time of 0 when
                // there is no pad.
                PromptDevice active = pad != null && pad == activePad
                    ? activeFamily
                    : Resolve(Identify(pad), pad != null ? pad.lastUpdateTime : 0d, Connected());

                return ControllerStyle(active, Override, InputOverlayPreferences.Shown, InputOverlayPreferences.Template);
            }
        }

        // The settings override wins outright, then the template of a shown
        // overlay, and the detected device otherwise. An override of 0 means
        // Auto.
        public static PromptDevice ControllerStyle(PromptDevice detected, int iconOverride, bool overlayShown, InputOverlayTemplate template)
        {
            // Any nonzero value is cast straight to PromptDevice, so an override of Xbox wins even
            // while the overlay shows the PlayStation template.
            if (iconOverride != 0) return (PromptDevice)iconOverride;

            // Only a shown overlay counts, and template values other than these two fall through
            // to the detected family.
            if (overlayShown && template == InputOverlayTemplate.PlayStation) return PromptDevice.PlayStation5;
            if (overlayShown && template == InputOverlayTemplate.Xbox) return PromptDevice.Xbox;

            return detected;
        }

        // The set of gamepads together with their last report time, for both
        // users of Resolve.
        private static IEnumerable<(PromptDevice device, double lastUpdate)> Connected()
        {
            // Enumerated lazily, so Gamepad.all is read only when Resolve iterates, and iteration
            // stops at the first match.
            foreach (Gamepad pad in Gamepad.all) yield return (Identify(pad), pad.lastUpdateTime);
        }

        // A Sony identification stands. Otherwise a connected Sony pad that
        // reported within a second of the active one is taken instead.
        public static PromptDevice Resolve(PromptDevice active, double activeLastUpdate, IEnumerable<(PromptDevice device, double lastUpdate)> connected)
        {
            // Example: active Generic last reported at 10.0 and a connected Sony pad at 10.4
            // differ by 0.4, so the Sony pad is returned; at 11.5 the Generic stays. The first
            // matching pad in Gamepad.all order wins, and a report time of 0 marks a pad that
            // never reported.
            if (Sony(active)) return active;

            foreach ((PromptDevice device, double lastUpdate) in connected)
            {
                if (Sony(device) && lastUpdate > 0d && System.Math.Abs(lastUpdate - activeLastUpdate) < 1d) return device;
            }

            return active;
        }

        public static int Override
        {
            // Reads Generic when nothing is stored; the setter writes to disk at once rather than
            // waiting for application quit.
            get { return PlayerPrefs.GetInt(OverrideKey, (int)PromptDevice.Generic); }
            set { PlayerPrefs.SetInt(OverrideKey, value); PlayerPrefs.Save(); }
        }

        // The options combo picks one fixed guide; Auto lets the device the
        // player is actually using decide instead.
        public static string OverrideLabel
        {
            get
            {
                // Generic is shown as Auto, the three PlayStation values get spelled-out names,
                // and every other value uses its enum name.
                if (Override == (int)PromptDevice.Generic) return "Auto";
                switch ((PromptDevice)Override)
                {
                    case PromptDevice.PlayStation5: return "PlayStation 5";
                    case PromptDevice.PlayStation3: return "PlayStation 3";
                    case PromptDevice.PlayStation4: return "PlayStation 4";
                    default: return ((PromptDevice)Override).ToString();
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // Restores the defaults when Unity's runtime initializes, so no frame, pad or stick
            // state carries over from an earlier play session.
            frame = -1;
            controller = false;
            activePad = null;
            activeFamily = PromptDevice.Generic;
            stickHeld.Clear();
        }

        public static void Poll()
        {
            // Many callers may poll in one frame; only the first does the scan.
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;

            // A stick moves under gravity or idle drift, so the switch is
            // made on a press or on a stick crossing into a wide deadzone,
            // which gravity and drift do not do. The remembered active pad is
            // kept when there is no fresh evidence which pad has switched.
            Gamepad padUsed = null;
            foreach (Gamepad pad in Gamepad.all)
            {
                // 0.36 is the square of 0.6, so a stick counts only beyond 60% of its travel.
                bool sticking = pad.leftStick.ReadValue().sqrMagnitude > 0.36f || pad.rightStick.ReadValue().sqrMagnitude > 0.36f;

                bool wasSticking;
                // An unseen pad leaves wasSticking false, so a stick already held when the pad
                // connects counts as a crossing on its first poll.
                stickHeld.TryGetValue(pad.deviceId, out wasSticking);

                bool pressed = false;
                foreach (InputControl control in pad.allControls)
                {
                    // Synthetic and noisy buttons are skipped so that derived or jittery controls
                    // do not count as a press.
                    if (control is ButtonControl button && !control.synthetic && !control.noisy && button.wasPressedThisFrame)
                    {
                        pressed = true;
                        break;
                    }
                }

                if (pressed || (sticking && !wasSticking))
                {
                    // Among pads used on the same frame, a Sony pad is not
                    // replaced by one that is not.
                    if (padUsed == null || !Sony(Identify(padUsed)) || Sony(Identify(pad))) padUsed = pad;
                }

                // Stored every frame, whether or not the pad was used, so the next frame's
                // crossing test compares against now.
                stickHeld[pad.deviceId] = sticking;
            }

            // Mouse movement, a click, a scroll or any keystroke puts the
            // prompts back on the keyboard.
            Mouse mouse = Mouse.current;
            // The delta must exceed a length of 3 (squared 9), while any nonzero scroll counts.
            bool mouseUsed = mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 9f || mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.scroll.ReadValue().sqrMagnitude > 0f);

            bool keyboardUsed = false;
            if (Keyboard.current != null)
            {
                foreach (KeyControl key in Keyboard.current.allKeys)
                {
                    if (key.wasPressedThisFrame) { keyboardUsed = true; break; }
                }
            }

            // Keyboard and mouse win over a pad used on the same frame; with no input at all the
            // state is left as it was.
            if (keyboardUsed || mouseUsed)
            {
                controller = false;
            }
            else if (padUsed != null)
            {
                activePad = padUsed;
                // The family is resolved once here at the switch and cached for ControllerDevice.
                activeFamily = Resolve(Identify(activePad), activePad.lastUpdateTime, Connected());
                controller = true;
            }

            if (controller)
            {
                // Controller prompts end once the remembered pad is removed.
                if (activePad == null || !activePad.added) controller = false;
            }
        }

        public static PromptDevice Identify(Gamepad pad)
        {
            // No pad yields Generic.
            if (pad == null) return PromptDevice.Generic;

            // The DualShock class marks a Sony pad even when its strings do
            // not name one.
            return Identify(pad.layout, pad.description.manufacturer, pad.description.product, pad is UnityEngine.InputSystem.DualShock.DualShockGamepad);
        }

        public static PromptDevice Identify(string layout, string manufacturer, string product, bool sony = false)
        {
            // Joined and lowercased so every match below ignores case; a null string joins as
            // empty.
            string text = (layout + " " + manufacturer + " " + product).ToLowerInvariant();

            // Order matters: DualSense is tested first, and PS3 names before the sony flag, so a
            // DualShock-class pad whose strings name a PS3 stays PlayStation3. Example:
            // manufacturer "Microsoft", product "Xbox Controller" falls through to Xbox.
            if (text.Contains("dualsense")) return PromptDevice.PlayStation5;
            if (text.Contains("playstation 3") || text.Contains("ps3") || text.Contains("sixaxis") || text.Contains("dual shock 3")) return PromptDevice.PlayStation3;
            if (sony || text.Contains("dualshock") || text.Contains("ps4")) return PromptDevice.PlayStation4;
            if (text.Contains("xbox") || text.Contains("x input")) return PromptDevice.Xbox;
            return PromptDevice.Generic;
        }

        /// <summary>
        /// True for the three PlayStation values only.
        /// </summary>
        public static bool Sony(PromptDevice device) { return device == PromptDevice.PlayStation5 || device == PromptDevice.PlayStation3 || device == PromptDevice.PlayStation4; }

        // A control's label in the given family; other controls pass
        // through unchanged.
        public static string Name(string control, PromptDevice device)
        {
            // Every non-Sony family, Keyboard included, gets Xbox-style labels, except that
            // Generic shows letter pairs for the four face buttons; Start and Select have their
            // own names on PlayStation 3 and 5.
            bool sony = Sony(device);
            switch (control)
            {
                case Buttons.South:
                    if (device == PromptDevice.Generic) return "A / B";
                    return sony ? "✕" : "A";
                case Buttons.East:
                    if (device == PromptDevice.Generic) return "B / A";
                    return sony ? "○" : "B";
                case Buttons.North:
                    if (device == PromptDevice.Generic) return "X / Y";
                    return sony ? "△" : "Y";
                case Buttons.West:
                    if (device == PromptDevice.Generic) return "Y / X";
                    return sony ? "□" : "X";
                case Buttons.LeftStick:
                    return sony ? "L3" : "LS";
                case Buttons.RightStick:
                    return sony ? "R3" : "RS";
                case Buttons.DPad:
                    return "✛";
                case Buttons.UpArrow:
                    return "↑";
                case Buttons.Start:
                    if (device == PromptDevice.PlayStation3) return "Start";
                    return sony ? "Options" : "Menu";
                case Buttons.Select:
                    if (device == PromptDevice.PlayStation3) return "Select";
                    if (device == PromptDevice.PlayStation5) return "Create";
                    return sony ? "Share" : "View";
                case Buttons.LeftShoulder:
                    return sony ? "L1" : "LB";
                case Buttons.RightShoulder:
                    return sony ? "R1" : "RB";
                case Buttons.LeftTrigger:
                    return sony ? "L2" : "LT";
                case Buttons.RightTrigger:
                    return sony ? "R2" : "RT";
                case "Any":
                    return "ANY BUTTON";
            }
            return control;
        }

        // A layout path or a shown label, mapped back to the control it
        // names. Unmapped paths pass through unchanged.
        public static string PadControl(string path)
        {
            // Accepts both layout-path constants and the labels Name produces, so a shown label
            // maps back to its control; Generic pairs such as "A / B" and the symbols "✛" and "↑"
            // are not listed and pass through.
            switch (path)
            {
                case DpathRo.NorthPath: case "A": case "✕": case Menu.WestPath: return Buttons.South;
                case ScriptedPath.EastPath: case "B": case "○": case Options.WestPath: return Buttons.East;
                case DashPath.NorthPath: case "Y": case "△": case DivergeTogetherPath.WestPath: return Buttons.North;
                case LateAttackPath.EastPath: case "X": case "□": case FamiliarCentipedePath.WestPath: return Buttons.West;
                case FamiliarSelfRegenerationPath.EastPath: case "L3": return Buttons.LeftStick;
                case GearShiftPath.North: case "R3": return Buttons.RightStick;
                case SelfRegenerationPath.North: return Buttons.DPad;
                case VampiricTouchPath.North: return Buttons.UpArrow;
                case Buttons.Start: case "Start": case "Options": case "Menu": return Buttons.Start;
                case InternalPath.NorthPath: case "Select": case "Share": case "Create": case "View": return Buttons.Select;
                case RayWallPath.NorthPath: case "LB": case "L1": return Buttons.LeftShoulder;
                case ChainReactionPath.North: case "RB": case "R1": return Buttons.RightShoulder;
                case ProximitySensitivePath.North: case "LT": case "L2": return Buttons.LeftTrigger;
                case ExtendedReachPath.North: case "RT": case "R2": return Buttons.RightTrigger;
                case "ANY BUTTON": return "Any";
            }
            return path;
        }

        // One token as the controller drawing sees it: buttons become the
        // family's name for that button, anything else passes through.
        public static string[] Controls(string token, PromptDevice device)
        {
            // True for every device except Keyboard, Xbox and Generic included; it selects
            // controller controls, and Name later picks the family's labels.
            bool sony = device != PromptDevice.Keyboard;

            // Such tokens are split on '/' and must hold at least two parts, since parts[1] is
            // read; the first part picks DPad, UpArrow or "Any", and the second passes through.
            // Keyboard tokens skip this and reach the final split.
            if (sony && (token.StartsWith(AzureSurgeWave.Sr) || token.StartsWith("Left") || token.StartsWith("Right")))
            {
                string[] parts = token.Split('/');
                string control = parts[0] == AzureSurgeWave.ConfirmPath ? Buttons.DPad
                    : parts[0] == AzureSurgeWave.CancelPath ? Buttons.UpArrow
                    : "Any";
                return new[] { control, parts[1] };
            }

            switch (token)
            {
                case "Confirm":
                    // Each action maps to one or two controls on a controller and to key names on
                    // the keyboard.
                    return new[] { sony ? Buttons.South : "Enter" };
                case "Back":
                    return new[] { sony ? Buttons.East : "Esc" };
                case "Navigate":
                    return new[] { sony ? Buttons.DPad : "Arrows" };
                case "Look":
                    return new[] { sony ? "Any" : "Mouse" };
                case "Cycle":
                    return sony ? new[] { Buttons.LeftShoulder, Buttons.RightShoulder }
                        : new[] { "Q", "E" };
                case "Zoom":
                    return sony ? new[] { Buttons.LeftTrigger, Buttons.RightTrigger }
                        : new[] { "Z", "X" };
                case "Interact":
                    return new[] { sony ? Buttons.North : "F" };
                case "Use":
                    return new[] { sony ? Buttons.North : "R" };
                case "Jump":
                    return new[] { sony ? Buttons.West : "Space" };
                case "Move":
                    return sony ? new[] { Buttons.UpArrow }
                        : new[] { "W", "S" };
                case "Dodge":
                    return new[] { sony ? Buttons.West : "Shift" };
                case "Pause":
                    return new[] { sony ? Buttons.Start : "Esc" };
                case "Map":
                    return new[] { sony ? Buttons.Select : "M" };
                case "Inventory":
                    return new[] { sony ? Buttons.Select : "I" };
                case "Journal":
                    return new[] { sony ? Buttons.Select : "J" };
                case "Tab":
                    return sony ? new[] { Buttons.LeftShoulder, Buttons.RightShoulder }
                        : new[] { "1", "2" };
                case "Cast":
                    return new[] { sony ? Buttons.West : "C" };
            }

            // Unknown tokens are split on Buttons.Separator with empty entries kept; a token
            // without it comes back as a single element.
            return token.Split(new[] { Buttons.Separator }, System.StringSplitOptions.None);
        }
    }
}
