using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // The people an account has played online lately, newest first, kept on this device per signed-in
    // account so the social tray can offer them as friends.
    public static class RecentPlayers
    {
        public const int Limit = 20;
        const string Key = "Torrinex.RecentPlayers.";

        [Serializable]
        public sealed class Entry
        {
            public string id, name;
        }

        [Serializable]
        sealed class Stored
        {
            public List<Entry> players = new List<Entry>();
        }

        public static List<Entry> Read(string player)
        {
            if (string.IsNullOrEmpty(player)) return new List<Entry>();
            try
            {
                var stored = JsonUtility.FromJson<Stored>(PlayerPrefs.GetString(Key + player, ""));
                return stored?.players ?? new List<Entry>();
            }
            catch (ArgumentException) { return new List<Entry>(); }
        }

        public static void Remember(string player, string account, string name)
        {
            if (string.IsNullOrEmpty(player) || string.IsNullOrEmpty(account) || account == player) return;
            var players = Read(player);
            players.RemoveAll(p => p == null || p.id == account);
            players.Insert(0, new Entry { id = account, name = name });
            if (players.Count > Limit) players.RemoveRange(Limit, players.Count - Limit);
            PlayerPrefs.SetString(Key + player, JsonUtility.ToJson(new Stored { players = players }));
            PlayerPrefs.Save();
        }
    }
}
