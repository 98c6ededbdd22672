using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Torrinex
{
    /// A wizard's controls. A local binding reads the keyboard and mouse or a gamepad through
    /// ControlBindings; bots, probes and the tutorial feed it (Synthetic); the online room feeds
    /// remote seats (Network). WizardMotor reads it every fixed tick and nothing drives the body
    /// any other way.
    public class WizardInput : MonoBehaviour
    {
        public InputBinding binding = InputBinding.PlayerOne;
        public TrialChamber trialChamber;
        // A second local seat follows the first one's pause.
        public WizardInput primary;
        public bool mirrorsPrimaryPause = true;

        public bool TrainingPromptOpen { get; set; }
        bool captured = true;
        public bool Paused => primary != null && mirrorsPrimaryPause ? primary.Paused : !captured;
        public bool UsingGamepad { get; private set; }
        public bool KeyboardAvailable => Keyboard.current != null;
        public Gamepad OverlayGamepad => Pad;

        // ---- the state the motor reads ----
        public Vector2 Move { get; private set; }
        public Vector2 LocalMove => Paused ? Vector2.zero : Move;
        public Vector2 TutorialRawMove { get; private set; }
        public Vector2 Look { get; private set; }
        public Vector2 FlightStick { get; private set; }
        public float AirRoll { get; private set; }
        public Vector2 EmberSteer { get; private set; }
        public float Pull { get; private set; }
        public float Push { get; private set; }
        public bool JumpHeld { get; private set; }
        public bool SprintHeld { get; private set; }
        public bool GlideHeld { get; private set; }
        public bool FreeAirRollHeld { get; private set; }
        public bool TackleHeld { get; private set; }
        public bool TackleSuppressed { get; private set; }
        public bool ShovePressed { get; private set; }
        public bool ResetPressed { get; private set; }
        public bool RecallPressed { get; private set; }
        public bool CheckpointPressed { get; private set; }
        public Ray? NetworkAim { get; private set; }
        public int LocalDashPressSequence { get; private set; }
        public int LocalStrikePressSequence { get; private set; }
        public int LocalBrakePressSequence { get; private set; }

        bool jumpQueued;
        public bool JumpQueued => jumpQueued;
        public bool ConsumeJump() { bool queued = jumpQueued; jumpQueued = false; return queued; }

        // Two pulls in quick succession are a gesture (a recall in some schemes).
        float lastPullStart = -10f, previousPullStart = -10f;
        const float DoublePullWindow = 0.35f;
        public bool ConsumeDoublePull()
        {
            bool twice = lastPullStart > previousPullStart && lastPullStart - previousPullStart <= DoublePullWindow;
            if (twice) previousPullStart = lastPullStart = -10f;
            return twice;
        }
        public void ClearPullGesture() { previousPullStart = lastPullStart = -10f; }

        // The menu takes the controls (false) or gives them back (true).
        public void Capture(bool capture)
        {
            captured = capture;
            if (binding == InputBinding.Synthetic || binding == InputBinding.Network) return;
            Cursor.lockState = capture && !UsingGamepad ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !capture;
        }

        // ---- synthetic input (bots, probes, the tutorial partner) ----
        public void Feed(Vector2 move, Vector2 look, float pull, float push, bool jumpHeld, bool jumpPressed,
            bool dashPressed, bool sprintHeld, float airRoll = 0f, bool glideHeld = false, bool strikePressed = false,
            Ray? aim = null)
        {
            MoveInWorld = false;
            Move = Vector2.ClampMagnitude(move, 1f);
            TutorialRawMove = move;
            Look = look;
            FlightStick = Move;
            AirRoll = Mathf.Clamp(airRoll, -1f, 1f);
            SetPull(Mathf.Clamp01(pull));
            SetPush(Mathf.Clamp01(push));
            JumpHeld = jumpHeld;
            if (jumpPressed) jumpQueued = true;
            if (dashPressed) LocalDashPressSequence++;
            if (strikePressed) LocalStrikePressSequence++;
            SprintHeld = sprintHeld;
            GlideHeld = glideHeld;
            NetworkAim = aim;
        }

        // A remote seat's frame: its move is on the ground in world axes, and its press counters
        // carry over as they are.
        public void FeedNetwork(NetworkInputFrame frame, bool jumpPressed, bool pullStarted, bool live)
        {
            MoveInWorld = true;
            Move = Vector2.ClampMagnitude(frame.move, 1f);
            TutorialRawMove = frame.move;
            EmberSteer = frame.steer;
            FlightStick = frame.flight;
            AirRoll = Mathf.Clamp(frame.roll, -1f, 1f);
            if (pullStarted) Pull = 0f;
            SetPull(frame.pull);
            Push = frame.stop;
            JumpHeld = (frame.buttons & NetworkButtons.Jump) != 0;
            if (jumpPressed || frame.jumps != seenJumps) jumpQueued = true;
            ShovePressed = frame.shoves != seenShoves;
            RecallPressed = frame.recalls != seenRecalls;
            seenJumps = frame.jumps; seenShoves = frame.shoves; seenRecalls = frame.recalls;
            SprintHeld = (frame.buttons & NetworkButtons.Sprint) != 0;
            GlideHeld = (frame.buttons & NetworkButtons.Glide) != 0;
            FreeAirRollHeld = (frame.buttons & NetworkButtons.FreeAirRoll) != 0;
            TackleHeld = (frame.buttons & (NetworkButtons.Tackle | NetworkButtons.TackleHeld)) != 0;
            TackleSuppressed = (frame.buttons & NetworkButtons.TackleSuppressed) != 0;
            if ((frame.buttons & NetworkButtons.Cast) != 0 && Pull < 1f) SetPull(1f);
            if (live || frame.dashes != 0) LocalDashPressSequence = frame.dashes;
            if (live || frame.strikes != 0) LocalStrikePressSequence = frame.strikes;
            if (live || frame.brakes != 0) LocalBrakePressSequence = frame.brakes;
            Look = Vector2.zero;
            NetworkAim = frame.aimDirection.sqrMagnitude > 0f ? new Ray(frame.aimOrigin, frame.aimDirection) : (Ray?)null;
            NetworkYaw = frame.yaw;
            NetworkElevation = frame.elevation;
        }

        // The learned opponent's move is a stick in its own camera's frame (LearnedOpponent.CourtMove), not world axes.
        public void ApplySimulationInput(NetworkInputFrame frame, bool jumpPressed, bool pullStarted, bool live)
        {
            FeedNetwork(frame, jumpPressed, pullStarted, live);
            MoveInWorld = false;
        }

        uint seenJumps, seenShoves, seenRecalls;

        // Set by network and simulated frames: Move is then a ground direction in world axes.
        public bool MoveInWorld { get; private set; }
        public float NetworkYaw { get; private set; }
        public float NetworkElevation { get; private set; }

        void SetPull(float value)
        {
            if (value > 0.5f && Pull <= 0.5f) { previousPullStart = lastPullStart; lastPullStart = Time.time; }
            Pull = value;
        }

        void SetPush(float value)
        {
            if (value > 0.5f && Push <= 0.5f) LocalBrakePressSequence++;
            Push = value;
        }

        // ---- devices ----
        // On a split screen each player keeps to their own pad: the first one, and the second.
        Gamepad Pad => binding == InputBinding.PlayerTwo
            ? (Gamepad.all.Count > 1 ? Gamepad.all[1] : null)
            : trialChamber != null && trialChamber.world.SplitScreen && Gamepad.all.Count > 0 ? Gamepad.all[0] : Gamepad.current;

        bool Held(GameAction action, bool pad) =>
            ControlBindings.Resolve(action, Keyboard.current, Mouse.current, Pad, pad) is ButtonControl button && button.isPressed;
        bool Pressed(GameAction action, bool pad) =>
            ControlBindings.Pressed(action, Keyboard.current, Mouse.current, Pad, pad);
        float Axis(GameAction action, bool pad) =>
            ControlBindings.Resolve(action, Keyboard.current, Mouse.current, Pad, pad) switch
            {
                ButtonControl button => button.isPressed ? 1f : 0f,
                AxisControl axis => Mathf.Clamp01(axis.ReadValue()),
                _ => 0f,
            };

        void Update()
        {
            if (binding == InputBinding.Synthetic || binding == InputBinding.Network) return;
            Gamepad pad = Pad;
            bool second = binding == InputBinding.PlayerTwo;
            if (pad != null && (second || pad.wasUpdatedThisFrame)) UsingGamepad = true;
            else if (!second && (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame
                || Mouse.current != null && Mouse.current.delta.ReadValue().sqrMagnitude > 0f)) UsingGamepad = false;
            ResetPressed = RecallPressed = CheckpointPressed = ShovePressed = false;
            if (Paused || TrainingPromptOpen)
            {
                Move = Look = FlightStick = Vector2.zero;
                SetPull(0f); SetPush(0f);
                JumpHeld = SprintHeld = GlideHeld = FreeAirRollHeld = TackleHeld = false;
                return;
            }
            bool usePad = UsingGamepad && pad != null;
            MoveInWorld = false;
            Vector2 move;
            if (usePad) move = pad.leftStick.ReadValue();
            else move = new Vector2(Axis(GameAction.Right, false) - Axis(GameAction.Left, false),
                Axis(GameAction.Forward, false) - Axis(GameAction.Backward, false));
            TutorialRawMove = move;
            Move = Vector2.ClampMagnitude(move, 1f);
            FlightStick = Move;
            Look = usePad ? pad.rightStick.ReadValue() * 3f
                : Mouse.current != null ? Mouse.current.delta.ReadValue() * 0.1f : Vector2.zero;
            AirRoll = Axis(GameAction.RollLeft, usePad) - Axis(GameAction.RollRight, usePad);
            EmberSteer = new Vector2(0f, Axis(GameAction.LookUp, usePad) - Axis(GameAction.LookDown, usePad));
            SetPull(Axis(GameAction.Pull, usePad));
            SetPush(Axis(GameAction.Stop, usePad));
            Keyboard keys = Keyboard.current;
            JumpHeld = Held(GameAction.Jump, usePad) || !usePad && keys != null && keys.spaceKey.isPressed;
            if (Pressed(GameAction.Jump, usePad) || !usePad && keys != null && keys.spaceKey.wasPressedThisFrame) jumpQueued = true;
            SprintHeld = Held(GameAction.Surge, usePad) || !usePad && keys != null && keys.leftShiftKey.isPressed;
            GlideHeld = Held(GameAction.Glide, usePad) || Held(GameAction.GlideOnly, usePad);
            FreeAirRollHeld = Held(GameAction.FreeAirRoll, usePad) || Held(GameAction.AirRollOnly, usePad);
            TackleHeld = Held(GameAction.Shove, usePad);
            TackleSuppressed = false;
            ShovePressed = Pressed(GameAction.Shove, usePad);
            if (Pressed(GameAction.Dash, usePad)) LocalDashPressSequence++;
            if (Pressed(GameAction.Strike, usePad)) LocalStrikePressSequence++;
            ResetPressed = Pressed(GameAction.Reset, usePad);
            RecallPressed = Pressed(GameAction.Recall, usePad);
            CheckpointPressed = Pressed(GameAction.Checkpoint, usePad);
        }

        // The glyph label of a pad button in the prompts.
        public static string Button(string padButton)
        {
            PromptDevice device = InputPresentation.ControllerDevice;
            bool sony = device == PromptDevice.PlayStation3 || device == PromptDevice.PlayStation4 || device == PromptDevice.PlayStation5;
            switch (padButton)
            {
                case "South": return sony ? "Cross" : "A";
                case "East": case "Back": return sony ? "Circle" : "B";
                case "West": case "Dodge": return sony ? "Square" : "X";
                case "North": return sony ? "Triangle" : "Y";
                case "LeftShoulder": return sony ? "L1" : "LB";
                case "RightShoulder": return sony ? "R1" : "RB";
                case "LeftTrigger": return sony ? "L2" : "LT";
                case "RightTrigger": return sony ? "R2" : "RT";
                case "LeftStickPress": return sony ? "L3" : "LS";
                case "RightStickPress": return sony ? "R3" : "RS";
                case "DpadUp": return "D-pad up";
                case "DpadDown": return "D-pad down";
                case "DpadLeft": return "D-pad left";
                case "DpadRight": return "D-pad right";
                default: return padButton;
            }
        }
    }
}
