namespace Torrinex
{
    internal static class CurrencyStore
    {
        /// <summary>The string table under the name the render worker uses: its accessors are caa.eei's.</summary>
        internal sealed class En : caa.eei { }
    }
}
