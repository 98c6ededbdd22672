namespace Torrinex
{
    /// <summary>What the home page last loaded for the signed-in account. Only the members the menu writes are here.</summary>
    public sealed partial class HomeAccountSummary
    {
        public static readonly HomeAccountSummary Shared = new HomeAccountSummary();
        public string Title = "";
        public string MostRecentPurchaseId = "";
        public string[] KnownGiftIds = System.Array.Empty<string>();
        public int RepairScore;
    }
}
