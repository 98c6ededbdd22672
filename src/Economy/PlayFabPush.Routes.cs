namespace Torrinex
{
    // The routes of PlayFab's push messaging service (PlayFabPush), under the title's host.
    public static class Seams
    {
        public static class ServiceConfig
        {
            public const string NegotiatePath = "/PubSub/Negotiate";
            public const string AuthorizeConnectionPath = "/AuthorizeConnection";
        }
    }

    public static class SslTls
    {
        // Secure web sockets; with no port given the socket uses 443.
        public const string WebSocketScheme = "wss";
    }
}
