namespace Torrinex
{
    public sealed partial class PlayFabShopSettings
    {
        /// <summary>The Resources text asset that holds this build's account and shop settings (JSON).</summary>
        public const string ResourcePath = "PlayFabShopSettings";
        /// <summary>The test title an account test runs against; it is active only with <see cref="AccountTestArgument"/>.</summary>
        public const string AccountTestTitleId = "7E57";
        public const string AccountTestArgument = "--account-test";
        /// <summary>The walletUrl of a build whose paid Sparks top up through the game's own Sparks service (ShopCheckout).</summary>
        public const string WalletUrl = "sparks";
    }
}
