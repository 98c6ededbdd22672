using System;

namespace Torrinex
{
    /// <summary>The replay host that upload and restore talk to. It is a setting, never the game's
    /// real host: TORRINEX_REPLAY_URL when set, otherwise the replay host under the game's backend (Server.BaseUrl).</summary>
    public static class ReplayHost
    {
        public const string Setting = "TORRINEX_REPLAY_URL";
        public const string Route = "replay-host/";

        /// <summary>The base URL, always ending in "/", so a route is appended to it.</summary>
        public static string Url
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(Setting);
                if (string.IsNullOrWhiteSpace(url)) url = Server.BaseUrl.TrimEnd('/') + "/" + Route;
                url = url.Trim();
                return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            }
        }

        /// <summary>The replay routes under the host: declare/commit and v1/library, v1/restore.</summary>
        public static string Replays => Url + "replays/";
    }
}
