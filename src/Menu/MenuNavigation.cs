using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrinex
{
    /// <summary>
    /// Moves focus through the menus by hand (the EventSystem sends no navigation events): arrow keys, WASD,
    /// the d-pad and the left stick, with a hold-to-repeat. Confirm and Back are this frame's presses.
    /// </summary>
    public sealed class MenuNavigation
    {
        const float FirstRepeat = .42f, Repeat = .11f, StickThreshold = .6f;
        Vector2Int held;
        float nextRepeat;
        bool waitForRelease;

        /// <summary>Enter (or the numpad's), or South on any pad.</summary>
        public static bool Confirm
        {
            get
            {
                var keys = Keyboard.current;
                if (keys != null && (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame)) return true;
                foreach (var pad in Gamepad.all)
                    if (pad.buttonSouth.wasPressedThisFrame) return true;
                return false;
            }
        }

        /// <summary>East on any pad. Escape is read by the callers themselves.</summary>
        public static bool Back
        {
            get
            {
                foreach (var pad in Gamepad.all)
                    if (pad.buttonEast.wasPressedThisFrame) return true;
                return false;
            }
        }

        /// <summary>The step to take this frame: y is +1 for up, x is +1 for right. The stick only counts when
        /// <paramref name="stick"/> is set (the replay camera takes it otherwise); x only with <paramref name="crossAxis"/>.</summary>
        public Vector2Int Read(bool stick = true, bool crossAxis = true)
        {
            Vector2Int direction = Direction(stick, crossAxis);
            if (waitForRelease)
            {
                if (direction != Vector2Int.zero) return Vector2Int.zero;
                waitForRelease = false;
            }
            if (direction == Vector2Int.zero)
            {
                held = Vector2Int.zero;
                return Vector2Int.zero;
            }
            if (direction != held)
            {
                held = direction;
                nextRepeat = Time.unscaledTime + FirstRepeat;
                return direction;
            }
            if (Time.unscaledTime < nextRepeat) return Vector2Int.zero;
            nextRepeat = Time.unscaledTime + Repeat;
            return direction;
        }

        /// <summary>Forgets the held direction: a page that has just been built waits for the stick or key to be let go.</summary>
        public void Reset()
        {
            waitForRelease = held != Vector2Int.zero;
            held = Vector2Int.zero;
        }

        static Vector2Int Direction(bool stick, bool crossAxis)
        {
            int x = 0, y = 0;
            var keys = Keyboard.current;
            if (keys != null)
            {
                if (keys.upArrowKey.isPressed) y++;
                if (keys.downArrowKey.isPressed) y--;
                if (keys.rightArrowKey.isPressed) x++;
                if (keys.leftArrowKey.isPressed) x--;
            }
            foreach (var pad in Gamepad.all)
            {
                if (pad.dpad.up.isPressed) y++;
                if (pad.dpad.down.isPressed) y--;
                if (pad.dpad.right.isPressed) x++;
                if (pad.dpad.left.isPressed) x--;
                if (!stick) continue;
                Vector2 value = pad.leftStick.ReadValue();
                if (value.y > StickThreshold) y++;
                else if (value.y < -StickThreshold) y--;
                if (value.x > StickThreshold) x++;
                else if (value.x < -StickThreshold) x--;
            }
            y = Mathf.Clamp(y, -1, 1);
            x = crossAxis ? Mathf.Clamp(x, -1, 1) : 0;
            // One axis at a time: vertical wins, as the lists are vertical.
            return y != 0 ? new Vector2Int(0, y) : new Vector2Int(x, 0);
        }
    }
}
