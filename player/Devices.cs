// The player's virtual keyboard and gamepads: typed commands become device state (through HostInput), pressed at the
// next frame, held for some frames, then released. Busy stays true until the release frame has passed.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace TorrinexPlayer
{
    sealed class VirtualDevices
    {
        int holdFrames;          // frames the current press still has to be held
        bool releasing;          // the release is queued and applies at the coming frame
        Action release;

        public bool Busy => holdFrames > 0 || releasing;
        public void Add() => HostInput.AddDefaultDevices(2);
        public void BeforeFrame() { }

        public void AfterFrame()
        {
            if (releasing) releasing = false;
            else if (holdFrames > 0 && --holdFrames == 0) { release?.Invoke(); release = null; releasing = true; }
        }

        void Hold(int frames, Action press, Action undo)
        {
            press();
            holdFrames = Math.Max(1, frames);
            release = undo;
        }

        public void Key(string name, int frames)
        {
            var key = ParseKey(name);
            Hold(frames, () => HostInput.SetKey(key, true), () => HostInput.SetKey(key, false));
        }

        public void Pad(string button, int frames, int pad)
        {
            CheckPad(pad);
            if (!PadButtons.TryGetValue(button, out var b)) throw new ArgumentException("unknown pad button '" + button + "'");
            Hold(frames, () => HostInput.SetPadButton(pad, b, true), () => HostInput.SetPadButton(pad, b, false));
        }

        public void Stick(string stick, float x, float y, int frames, int pad)
        {
            CheckPad(pad);
            bool left = stick.ToLowerInvariant() switch
            {
                "left" or "l" or "ls" => true,
                "right" or "r" or "rs" => false,
                _ => throw new ArgumentException("stick is left or right, not '" + stick + "'"),
            };
            Hold(frames, () => HostInput.SetStick(pad, left, new Vector2(x, y)), () => HostInput.SetStick(pad, left, new Vector2(0f, 0f)));
        }

        public void Type(string text)
        {
            HostInput.TypeText(text);
            releasing = true; // the text arrives at the coming frame; the next command starts after it
        }

        static void CheckPad(int pad)
        {
            if (pad < 0 || pad >= HostInput.pads.Length) throw new ArgumentException("pad is 0.." + (HostInput.pads.Length - 1));
        }

        static readonly Dictionary<string, Key> KeyAliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["up"] = UnityEngine.InputSystem.Key.UpArrow, ["down"] = UnityEngine.InputSystem.Key.DownArrow,
            ["left"] = UnityEngine.InputSystem.Key.LeftArrow, ["right"] = UnityEngine.InputSystem.Key.RightArrow,
            ["return"] = UnityEngine.InputSystem.Key.Enter, ["esc"] = UnityEngine.InputSystem.Key.Escape,
            ["pgup"] = UnityEngine.InputSystem.Key.PageUp, ["pgdn"] = UnityEngine.InputSystem.Key.PageDown,
            ["shift"] = UnityEngine.InputSystem.Key.LeftShift, ["ctrl"] = UnityEngine.InputSystem.Key.LeftCtrl,
            ["control"] = UnityEngine.InputSystem.Key.LeftCtrl, ["alt"] = UnityEngine.InputSystem.Key.LeftAlt,
            ["del"] = UnityEngine.InputSystem.Key.Delete, ["ins"] = UnityEngine.InputSystem.Key.Insert,
            ["kpenter"] = UnityEngine.InputSystem.Key.NumpadEnter,
            [","] = UnityEngine.InputSystem.Key.Comma, ["."] = UnityEngine.InputSystem.Key.Period, ["/"] = UnityEngine.InputSystem.Key.Slash,
            [";"] = UnityEngine.InputSystem.Key.Semicolon, ["'"] = UnityEngine.InputSystem.Key.Quote, ["-"] = UnityEngine.InputSystem.Key.Minus,
            ["="] = UnityEngine.InputSystem.Key.Equals, ["["] = UnityEngine.InputSystem.Key.LeftBracket, ["]"] = UnityEngine.InputSystem.Key.RightBracket,
            ["\\"] = UnityEngine.InputSystem.Key.Backslash, ["`"] = UnityEngine.InputSystem.Key.Backquote,
        };

        /// <summary>A Unity Key name, case-insensitive ("Enter", "pageUp", "f5", "a", "3"), or a friendly alias ("esc", "pgdn", "up").</summary>
        static Key ParseKey(string name)
        {
            if (KeyAliases.TryGetValue(name, out var k)) return k;
            if (name.Length == 1 && char.IsDigit(name[0])) return name[0] == '0' ? UnityEngine.InputSystem.Key.Digit0 : UnityEngine.InputSystem.Key.Digit1 + (name[0] - '1');
            if (!char.IsDigit(name[0]) && Enum.TryParse(name, true, out k) && k != UnityEngine.InputSystem.Key.None) return k;
            throw new ArgumentException("unknown key '" + name + "'");
        }

        static readonly Dictionary<string, GamepadButton> PadButtons = new Dictionary<string, GamepadButton>(StringComparer.OrdinalIgnoreCase)
        {
            ["south"] = GamepadButton.South, ["a"] = GamepadButton.South, ["cross"] = GamepadButton.South,
            ["east"] = GamepadButton.East, ["b"] = GamepadButton.East, ["circle"] = GamepadButton.East,
            ["west"] = GamepadButton.West, ["x"] = GamepadButton.West, ["square"] = GamepadButton.West,
            ["north"] = GamepadButton.North, ["y"] = GamepadButton.North, ["triangle"] = GamepadButton.North,
            ["start"] = GamepadButton.Start, ["select"] = GamepadButton.Select, ["back"] = GamepadButton.Select,
            ["lb"] = GamepadButton.LeftShoulder, ["leftshoulder"] = GamepadButton.LeftShoulder,
            ["rb"] = GamepadButton.RightShoulder, ["rightshoulder"] = GamepadButton.RightShoulder,
            ["lt"] = GamepadButton.LeftTrigger, ["lefttrigger"] = GamepadButton.LeftTrigger,
            ["rt"] = GamepadButton.RightTrigger, ["righttrigger"] = GamepadButton.RightTrigger,
            ["up"] = GamepadButton.DpadUp, ["down"] = GamepadButton.DpadDown, ["left"] = GamepadButton.DpadLeft, ["right"] = GamepadButton.DpadRight,
            ["ls"] = GamepadButton.LeftStick, ["rs"] = GamepadButton.RightStick,
        };
    }
}
