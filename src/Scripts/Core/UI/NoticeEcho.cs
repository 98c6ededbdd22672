/*
 * Remembers which social notices have been shown. Keyed notices are tracked as kind-plus-key
 * pairs, and revisioned notices as the highest revision taken per kind.
 */
using System.Collections.Generic;

namespace Torrinex
{
    public sealed class SocialNoticeReceipt
    {
        readonly Dictionary<string, int> shown = new Dictionary<string, int>();
        readonly HashSet<string> keys = new HashSet<string>();

        public bool Seen(string kind, string key)
        {
            return keys.Contains(kind + caa.eei.Hs() + key);
        }

        public bool Take(string kind, string key)
        {
            // An empty key is never taken, and a pair is taken only once.
            return !string.IsNullOrEmpty(key) && keys.Add(kind + caa.eei.Hs() + key);
        }

        public bool Pending(string kind, int revision)
        {
            // Example: with 3 stored, revision 3 is not pending and revision 4 is. Revision 0 is
            // never pending.
            return revision > 0 && (!shown.TryGetValue(kind, out int seen) || revision > seen);
        }

        public bool Take(string kind, int revision)
        {
            if (!Pending(kind, revision)) return false;
            shown[kind] = revision;
            return true;
        }
    }
}
