namespace Torrinex
{
    /// <summary>Glyph labels of the store's small controls.</summary>
    public static class MenuIcons
    {
        public const string CaretIcon = "‹ ›";
        public const string RefreshIcon = "↻";
    }
}
