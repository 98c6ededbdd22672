namespace Torrinex
{
    public static class InputText
    {
        public const string OverlayTemplatePlayStation = "PlayStation";
        public const string OverlayTemplateXbox = "Xbox";
        public const string OverlayTemplateKeyboardMouse = "Keyboard & Mouse";
        public const string OverlayTemplateAutomatic = "Automatic";
        public const string OverlayBottomLeft = "Bottom left";
        public const string OverlayTopRight = "Top right";
        public const string OverlayTopLeft = "Top left";
        public const string OverlayBottomRight = "Bottom right";
    }
}
