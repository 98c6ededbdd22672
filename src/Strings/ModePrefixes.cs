namespace Torrinex
{
    /// <summary>Id prefix of the bundled sovereign pieces.</summary>
    public static class ModePrefixes
    {
        public const string Bundle = "hollow-sovereign."; // = SpecialEntitlements.SovereignPrefix
    }
}
