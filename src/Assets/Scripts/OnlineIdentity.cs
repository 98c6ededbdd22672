/*
 * Picks the public player name to display and saves a chosen name on this device. Current tries
 * the signed-in account's public name first. Otherwise it takes the command-line value after
 * Server.PlayerNameArgument, then the saved preference, which is skipped in batch mode. Any
 * candidate that fails Valid becomes Words.E.
 */
using UnityEngine;
using System.Linq;

namespace Torrinex
{
    public static class PlayerIdentity
    {
        private const string Key = "Torrinex.PublicPlayerName.v1";
        public const string Guidance = "Use 3–16 letters, numbers, or underscores. This name is visible to other players.";
        /// <summary>
        /// Only ASCII letters, digits and underscore count, 3 to 16 of them: "ab" fails for length
        /// and "näme" for the ä.
        /// </summary>
        public static bool Valid(string name) => name != null && name.Length >= 3 && name.Length <= 16
            && name.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_');

        public static string Current
        {
            get
            {
                if (PlayFabAccount.Instance.SignedIn)
                    return PlayFabAccount.Instance.PublicName ?? Words.E;
                var args = System.Environment.GetCommandLineArgs();
                // The name must follow the flag as a separate argument; a flag in last place is
                // ignored.
                int testIndex = System.Array.IndexOf(args, Server.PlayerNameArgument);
                string name = testIndex >= 0 && testIndex + 1 < args.Length ? args[testIndex + 1]
                    : (Application.isBatchMode ? Words.E : PlayerPrefs.GetString(Key, Words.E));
                return Valid(name) ? name : Words.E;
            }
        }

        public static string SaveLocal(string name)
        {
            if (!Valid(name)) return Words.X;
            // An automated process is not the same device as the player.
            // Never save its deterministic automation name into the player's profile.
            if (!Application.isBatchMode)
            {
                PlayerPrefs.SetString(Key, name);
                PlayerPrefs.Save();
            }
            return Words.Q;
        }
    }
}
