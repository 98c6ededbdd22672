namespace Torrinex
{
    /// <summary>Dialog button labels.</summary>
    public static class Icons
    {
        public const string Back = "Later";
        public const string Submit = "Submit";
    }
}
