namespace Torrinex
{
    public static class TorrinexText
    {
        public static class PlayFabPush
        {
            public static string SessionFailed(string kind, string message) => "PlayFabPush: session failed (" + kind + "): " + message;
        }
        public static class World
        {
            public const string PlayFabPushNoState = "PlayFabPush: no entity token; sign in first.";
            public const string PlayFabPushNoTicket = "PlayFabPush: the negotiation named no endpoint.";
            public const string PlayFabPushSubscribeIncomplete = "PlayFabPush: the subscription was acknowledged without a handle.";
        }
    }
}
