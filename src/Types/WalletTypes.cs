using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>
    /// Purchased sparks are granted to, and placed for, a signed-in PlayFab account only; the wallet signs in
    /// (restores the saved session) before it opens.
    /// </summary>
    public static class PlayFabTrustedPlacementGrant
    {
        /// <summary>The notice a wallet gets when this build has no cloud sign-in.</summary>
        public const string Disabled = "Purchased sparks are off in this build.";

        public static bool Available => PlayFabShopSettings.Current.CanSignIn;

        /// <summary>True once the account is signed in; false when sign-in is off or the saved session is gone.</summary>
        public static async Task<bool> TrySignInAsync(GameMenu menu)
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            if (account.SignedIn) return true;
            if (!Available || account.Busy) return false;
            await account.RestoreAsync();
            return menu != null && account.SignedIn;
        }
    }

    public static class SparksAvailable
    {
        /// <summary>Why a preview store shows no purchased sparks.</summary>
        public const string PurchasedDetail = "Purchased sparks need a signed-in account, which this preview doesn't offer.";
    }

    public static class SyrinoringEconomy
    {
        /// <summary>Whether a casting profile came from the casting service with an open quote, so its balance counts.</summary>
        public static bool Authoritative(CastingCloudProfile profile) =>
            SyrinorCloud.Enabled && profile?.quote != null && profile.quote.enabled;
    }
}
