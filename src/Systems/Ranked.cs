/*
 * Keeps one flag for each owner, under a key built from a hash of the owner's UTF-8 bytes. A
 * victory stays pending until Dismiss writes that flag, and Local stores the flag in PlayerPrefs.
 */
using System;
using System.Text;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Remembers, per owner, that a developer victory has been
    /// acknowledged, so it is shown only once.</summary>
    public sealed class DevVictoryAcknowledgement
    {
        readonly Func<string, bool> read;
        readonly Action<string> write;

        public DevVictoryAcknowledgement(Func<string, bool> read, Action<string> write)
        {
            this.read = read;
            this.write = write;
        }

        static string K(string owner)
        {
            return "dev_victory_ack|"
                + ContentCache.Hash(System.Text.Encoding.UTF8.GetBytes(owner));
        }

        public bool Pending(string owner, bool earned)
        {
            // An empty owner is never pending and is never written.
            return earned && !string.IsNullOrEmpty(owner) && !read(K(owner));
        }

        public void Dismiss(string owner)
        {
            if (!string.IsNullOrEmpty(owner)) write(K(owner));
        }

        public static DevVictoryAcknowledgement Local()
        {
            // A stored value of 1 means dismissed, and Save writes it to disk at once.
            return new DevVictoryAcknowledgement(
                key => PlayerPrefs.GetInt(key, 0) == 1,
                key => { PlayerPrefs.SetInt(key, 1); PlayerPrefs.Save(); });
        }
    }
}
