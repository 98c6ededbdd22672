using System;
using System.Security.Cryptography;
using System.Text;

namespace Torrinex
{
    /// <summary>The credential a party's rotation rooms are locked with: the leader creates the room with it and
    /// every member joins with it, so it comes from what only the party shares, its lobby.</summary>
    public static class AccountBirdSupport
    {
        public static string ServiceCredential()
        {
            string lobby = PartyService.Instance?.LobbyId ?? "";
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("rotation-room:" + lobby));
            return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
        }
    }
}
