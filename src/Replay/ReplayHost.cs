using System;

namespace Torrinex
{
    /// <summary>The replay host that upload and restore talk to. It is a setting, never the game's
    /// real host: TORRINEX_REPLAY_URL when set, otherwise a host on this machine.</summary>
    public static class ReplayHost
    {
        public const string Setting = "TORRINEX_REPLAY_URL";
        public const string Default = "http://127.0.0.1:8790/";

        /// <summary>The base URL, always ending in "/", so a route is appended to it.</summary>
        public static string Url
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(Setting);
                if (string.IsNullOrWhiteSpace(url)) url = Default;
                url = url.Trim();
                return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            }
        }

        /// <summary>The replay routes under the host: declare/commit and v1/library, v1/restore.</summary>
        public static string Replays => Url + "replays/";
    }
}
