namespace Torrinex
{
    /// <summary>The game's backend routes beside PlayFab. The host is the replay host setting
    /// (TORRINEX_REPLAY_URL, else this machine), never the game's real host.</summary>
    public static class TorrinexPlayFabBackend
    {
        /// <summary>Current account names for PlayFab ids: POST {"ids":[…]}, answer {"names":[{"id","name"}]}.</summary>
        public static string ResolverURL => ReplayHost.Url + "v1/names";
    }
}
