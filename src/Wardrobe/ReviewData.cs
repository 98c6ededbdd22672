namespace Torrinex
{
    /// <summary>The wearing modes a collection document may declare besides none (CollectionData.wearingMode).</summary>
    public static class ReviewData
    {
        /// <summary>Worn as one whole look, as the wardrobe's set rules read it; it brings its own eyes.</summary>
        public const string Edge = CastFields.Look;
        /// <summary>Worn on the bare body, its head piece standing for the head (the fit standards' bare mode).</summary>
        public static string Danger => StringTable.Bare();
    }
}
