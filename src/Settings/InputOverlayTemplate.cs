namespace Torrinex
{
    // Saved by number (InputOverlayPreferences clamps to 0..3); 0 is each default.
    public enum InputOverlayTemplate { Dynamic, PlayStation, Xbox, KeyboardMouse }

    public enum InputOverlayCorner { BottomRight, BottomLeft, TopRight, TopLeft }
}
