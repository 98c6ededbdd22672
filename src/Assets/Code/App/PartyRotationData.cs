/*
 * Stores a JSON string in Unity Lobby data and reads it back. Write cuts the UTF-8 text into at
 * most four chunks of up to 1000 bytes under indexed keys. It adds a header giving the chunk count
 * and a SHA-256 digest, then checks the merged lobby data against the limits before touching the
 * update. TryRead takes either a plain JSON object under the header key, or a header with chunks.
 * It checks the count, the unused slots and the digest before returning the joined text.
 */
namespace Torrinex
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using UnityEngine;

    // Unity Lobby caps values at 1000 UTF-8 bytes and the whole lobby at 4 KiB. Keep
    // the large ordered party in a fixed parts1 envelope; never trim member ids or result.
    internal static class PartyRotationData
    {
        internal const int ValueBytes = 1000;
        internal const int LobbyBytes = 4096;
        internal const int MaxParts = 4;
        private const string Format = "parts1";
        private static string A(int a)
        {
            // Chunk keys append the index to the format name: chunk 0 is parts10, chunk 3 is
            // parts13.
            return Format + a.ToString();
        }
        private static string A(byte[] a)
        {
            using (var b = SHA256.Create())
            {
                // Yields 64 lowercase hex characters, the exact form TryRead demands.
                return System.BitConverter.ToString(b.ComputeHash(a)).Replace("-", "").ToLowerInvariant();
            }
        }
        private static bool A(IDictionary<string, string> a)
        {
            // Accepts up to 30 entries with keys of at most 30 characters and non-null values of
            // at most 1000 bytes each. Only value bytes count toward the 4096 total.
            return a.Count <= 30 && a.All(p => p.Key.Length <= 30 && p.Value != null && Utf8.GetByteCount(p.Value) <= ValueBytes) &&
                a.Sum(p => Utf8.GetByteCount(p.Value)) <= LobbyBytes;
        }
        /// <summary>
        /// Throws on lone surrogates instead of substituting; the exception is an
        /// ArgumentException, which TryRead turns into false.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal static void Write(string json, IDictionary<string, string> retained, IDictionary<string, string> update)
        {
            if (json == null) json = "";
            var bytes = Utf8.GetBytes(json);
            if (bytes.Length > MaxParts * ValueBytes) throw new System.ArgumentException("rotation data exceeds lobby limit");
            var parts = new List<string>(); int start = 0, length = 0;
            // Chunks are filled greedily, so a surrogate pair is never split. A character that
            // would push the running chunk past 1000 bytes starts a new one; 1500 ASCII characters
            // give chunks of 1000 and 500.
            for (int i = 0; i < json.Length;)
            {
                bool pair = char.IsHighSurrogate(json[i]);
                int add = Utf8.GetByteCount(json.Substring(i, pair ? 2 : 1));
                if (length + add > ValueBytes) { parts.Add(json.Substring(start, i - start)); start = i; length = 0; }
                length += add; i += pair ? 2 : 1;
            }
            if (start < json.Length) parts.Add(json.Substring(start));
            // The byte guard above can still pass text needing five chunks. For example, 1333
            // three-byte characters make 3999 bytes, split as 999, 999, 999, 999 and 3.
            if (parts.Count > MaxParts) throw new System.ArgumentException("rotation data exceeds 4 parts");
            var envelope = new Dictionary<string, string>
            {
                [Format] = parts.Count == 0 ? "" : $"{Format}:{parts.Count}:{A(bytes)}"
            };
            // All four slots are written, with empty values past the count, so chunks from a
            // longer earlier write are cleared.
            for (int i = 0; i < MaxParts; i++) envelope[A(i)] = i < parts.Count ? parts[i] : "";
            var merged = retained == null ? new Dictionary<string, string>() : new Dictionary<string, string>(retained);
            foreach (var p in update) merged[p.Key] = p.Value;
            foreach (var p in envelope) merged[p.Key] = p.Value;
            // The envelope overrides both retained and pending values, and a failure throws before
            // update is modified.
            if (!A(merged)) throw new System.ArgumentException("rotation data exceeds lobby limit");
            foreach (var p in envelope) update[p.Key] = p.Value;
        }
        internal static bool TryRead(IDictionary<string, string> data, out string json)
        {
            json = "";
            // An absent or empty header counts as success with empty text.
            if (!data.TryGetValue(Format, out var value) || string.IsNullOrEmpty(value)) return true;
            try
            {
                if (value.StartsWith("{", System.StringComparison.Ordinal))
                {
                    if (Utf8.GetByteCount(value) > LobbyBytes) return false;
                    json = value;
                    return true;
                }
                if (!A(data)) return false;
                var header = value.Split(':');
                // Comparing with count.ToString() rejects forms such as "02" or "+2" that
                // int.TryParse accepts.
                if (header.Length != 3 || header[0] != Format || !int.TryParse(header[1], out var count) || count < 1 || count > MaxParts ||
                    header[1] != count.ToString() || header[2].Length != 64 || header[2].Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
                    return false;
                var joined = new StringBuilder();
                // Slots below the count must be non-empty, and slots at or past it must be absent
                // or empty.
                for (int i = 0; i < MaxParts; i++)
                {
                    var has = data.TryGetValue(A(i), out var part);
                    if (i < count)
                    {
                        if (!has || string.IsNullOrEmpty(part)) return false;
                        joined.Append(part);
                    }
                    else if (has && !string.IsNullOrEmpty(part)) return false;
                }
                var result = joined.ToString();
                // A digest mismatch means the chunks do not belong to this header.
                if (A(Utf8.GetBytes(result)) != header[2]) return false;
                json = result;
                return true;
            }
            catch (System.ArgumentException) { return false; }
        }
    }
}
