namespace Torrinex
{
    /// <summary>Server refusal codes of an oddment purchase.</summary>
    public static class OddmentError
    {
        public const string insufficient = "insufficient";
        public const string legumeInsufficient = "legumeInsufficient";
        public const string grainInsufficient = "grainInsufficient";
        public const string unauthorized = "unauthorized";
        public const string adChargeInvalid = "adChargeInvalid";
        public const string adWindowNotOpen = "adWindowNotOpen";
        public const string adExpired = "adExpired";
        public const string adOwnedByOther = "adOwnedByOther";
        public const string adDailyCapReached = "adDailyCapReached";
        public const string bundleMismatch = "bundleMismatch";
        public const string freeBalanceInvalid = "freeBalanceInvalid";
        public const string offerUnavailable = "offerUnavailable";
    }
}
