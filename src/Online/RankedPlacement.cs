using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>The player's way into the rating: the first rated matches place the player, as the rating board
    /// counts them. The menus read it and ask for a refresh when they show it.</summary>
    public static class RankedPlacement
    {
        const string IntroKey = "Torrinex.RankedPlacementIntro";
        const float RefreshSeconds = 60f;
        static float nextRefresh = float.NegativeInfinity;
        static bool refreshing;
        static int games, needed;

        /// <summary>Raised when the placement read from the board changes.</summary>
        public static event Action Changed;

        public static string MatchLabel => "Ranked";
        /// <summary>The placement matches played so far.</summary>
        public static int Placement => Placing ? games : 0;
        public static bool Placing => needed > 0 && games < needed;
        public static int Remaining => Placing ? needed - games : 0;

        public static void IntroSeen()
        {
            PlayerPrefs.SetInt(IntroKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>Reads the board again, at most once a minute unless forced.</summary>
        public static async void Refresh(bool force)
        {
            if (refreshing || !PlayFabAccount.Instance.SignedIn || !force && Time.realtimeSinceStartup < nextRefresh) return;
            refreshing = true;
            nextRefresh = Time.realtimeSinceStartup + RefreshSeconds;
            try
            {
                RankedBoard board = await RankedMatch.Leaderboard(RankedMatch.MatchType);
                if (board == null) return;
                int played = board.you?.games ?? 0;
                int required = board.you != null && board.you.placement > 0 ? board.you.placement : board.placement;
                if (played == games && required == needed) return;
                games = played; needed = required;
                Changed?.Invoke();
            }
            catch (Exception error) { Debug.LogWarning("[Ranked] placement not read: " + error.GetType().Name); }
            finally { refreshing = false; }
        }
    }
}
