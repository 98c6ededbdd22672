namespace Torrinex
{
    /// <summary>How headwear sits on the head; the wardrobe accepts brimmed or over-hair seating.</summary>
    public static class HatPlacement
    {
        public const string Standard = OddmentCatalog.Brimmed;
    }
}
