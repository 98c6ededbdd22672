namespace Torrinex
{
    /// <summary>Separators and number format of the canonical settings text that is hashed.</summary>
    public static class CanonicalText
    {
        public const string Separator = "\n";
        public const string Tab = "\t";
        public const string Unit = "\u001f";
        public const string G9 = "G9";
    }
}
