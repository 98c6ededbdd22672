namespace Torrinex
{
    /// <summary>The result confirmations a rated match report ends with (MatchResultConfirmation.Apply).</summary>
    public static class RankedReceipt
    {
        public static string CodeSettled => caa.eei.yo();
        public static string CodeVoid => caa.eei.Xb();
    }
}
