namespace Torrinex
{
    /// <summary>Recipe ids of the oddments built in code.</summary>
    public static class OddmentRecipes
    {
        public const string SlinkyCat = "oddment.slinky-cat";
        public const string Monocle = "oddment.monocle";
        public const string FlightPennant = "oddment.flight-pennant";
        public const string OrreryHat = "oddment.orrery-hat";
    }
}
