using System;

namespace Torrinex
{
    /// <summary>
    /// The game's own HTTP backend (gifts and the other services that take the PlayFab session ticket) and the
    /// command-line names that go with it. The address is a setting, TORRINEX_BACKEND_URL, by default a backend on
    /// this machine; it is never a fixed host.
    /// </summary>
    public static class Server
    {
        public const string BackendSetting = "TORRINEX_BACKEND_URL";
        public const string DefaultBackend = "http://127.0.0.1:8790";

        /// <summary>The backend's root, without a trailing slash; routes start with one.</summary>
        public static string BaseUrl
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(BackendSetting);
                return (string.IsNullOrWhiteSpace(value) ? DefaultBackend : value.Trim()).TrimEnd('/');
            }
        }

        public const string ListGiftsRoute = "/api/gifts/list";
        public const string ReadGiftRoute = "/api/gifts/read";
        /// <summary>The public release feed ({"release": …}); private builds are asked for at IosStrings.ReleaseUpdateUrl.</summary>
        public const string ReleaseFeedRoute = "/api/releases";
        /// <summary>Resolves PlayFab ids to current display names (ReplayNames).</summary>
        public const string ResolveNamesRoute = "/api/names/resolve";
        public const string ContentType = "Content-Type";
        public const string JsonContentType = "application/json";
        /// <summary>The header that carries the PlayFab ClientSessionTicket the backend identifies the player by.</summary>
        public const string PlayFabTicketHeader = "X-Authorization";
        /// <summary>Names an automated process's player (batch and test runs) when nobody is signed in.</summary>
        public const string PlayerNameArgument = "-playerName";
    }
}
