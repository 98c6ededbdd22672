namespace Torrinex
{
    /// <summary>Argument names of the online oddment purchase. Only the keys the shop uses are here.</summary>
    public static partial class OnlineResult
    {
        public static class Key
        {
            public const string itemId = "itemId";
            public const string requestId = "requestId";
            public const string expectedPrice = "expectedPrice";
            public const string currency = "currency";
            public const string offerId = "offerId";
            public const string bundleRevision = "bundleRevision";
        }
    }
}
