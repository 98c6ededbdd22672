/*
 * Pure rules for HUD text and colour from seat, host, bot and ping inputs.
 */
using UnityEngine;

namespace Torrinex
{
    // UI-independent semantics for match HUD chrome. An unknown ping gets a neutral colour
    // rather than a false measurement.
    public static class MatchHudStatus
    {
        /// <summary>
        /// Players see boosts only within their own team. Spectators see them only as private
        /// spectators, and a negative target hides them.
        /// </summary>
        public static bool BoostVisible(int localSeat, int targetSeat, bool watching,
                                        bool privateSpectator = false)
        {
            if (targetSeat < 0)
                return false;
            if (watching)
                return privateSpectator;
            return localSeat >= 0 && Teams.TeamOf(localSeat) == Teams.TeamOf(targetSeat);
        }

        public static string ConnectionLabel(int ping, bool host, bool bot)
        {
            if (bot)
                return Language.HudBotConnection;
            if (host)
                return Language.HudHostConnection;
            // Bot and host take precedence over ping. A measured ping is capped at 9999, and a
            // negative one reads as unknown.
            return ping >= 0 ? Mathf.Clamp(ping, 0, 9999).ToString() + Language.HudPingMs : Language.HudPingUnknown;
        }

        public static Color PingInk(int ping)
        {
            // Four bands: unknown, under 100, under 200, and 200 or more.
            if (ping < 0)
                return new Color(0.06f, 0.10f, 0.10f);
            if (ping < 100)
                return new Color(0.018f, 0.16f, 0.07f);
            return ping < 200
                ? new Color(0.32f, 0.12f, 0.01f)
                : new Color(0.40f, 0.04f, 0.02f);
        }
    }
}
