using System.Collections.Generic;

namespace Torrinex
{
    // Invites the player has declined, kept for a while so the same open
    // party does not pop back up the moment it republishes.
    public sealed class InviteDeclines
    {
        public const float DeclineSeconds = 120f;

        readonly Dictionary<string, float> declinedAt = new Dictionary<string, float>();

        public void Record(string partyKey, float now)
        {
            if (string.IsNullOrEmpty(partyKey)) return;
            // Declining again restarts the window.
            declinedAt[partyKey] = now;
        }

        public bool Blocks(string partyKey, float now)
        {
            // Blocks only for under DeclineSeconds after the last Record; expired entries stay
            // stored until overwritten or cleared.
            return partyKey != null && declinedAt.TryGetValue(partyKey, out float when) && now - when < DeclineSeconds;
        }

        public void Clear()
        {
            declinedAt.Clear();
        }
    }
}
