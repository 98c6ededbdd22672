/*
 * Parses a release feed response into a checked release record and decides, by comparing version
 * strings, whether that release is newer than the installed build. Receive is the entry point. It
 * screens the raw JSON with regexes and deserializes it with Unity's JsonUtility through a private
 * envelope. It then rejects private, unverified or malformed releases, sets Latest and Available,
 * and increments Revision. Dismiss and Notified record release ids that Visible and NeedsPrompt
 * compare against Available. A banner or prompt therefore stays hidden for one id but comes back
 * when a different release arrives.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class PublishedGameRelease
    {
        public string id;
        public string version;
        public string notes;
        public string published_at;
        public bool verified;
        public bool privateBuild;
        public string label;
        public ReleaseFiles files;
    }

    [Serializable]
    public sealed class ReleaseFile
    {
        public string name;
        public string path;
        public string sha256;
        public long bytes;
    }

    [Serializable]
    public sealed class ReleaseFiles
    {
        public ReleaseFile installer;
        public ReleaseFile macInstaller;
    }

    public sealed class ReleaseUpdate
    {
        public const string FeedUrl = "https://releases.example/api/releases";
        public const string DownloadUrl = "https://releases.example/download/";
        /// <summary>
        /// Accepts exactly three dot-separated digit runs plus an optional suffix after - or +. For
        /// example, 1.4.0-beta.2 gives groups 1, 4, 0 and beta.2, while 1.4 and v1.4.0 fail.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"^(\d+)\.(\d+)\.(\d+)(?:[-+]([0-9A-Za-z]+(?:[._-][0-9A-Za-z]+)*))?$", RegexOptions.CultureInvariant);

        [Serializable]
        sealed class Envelope { public PublishedGameRelease release; }
        /// <summary>
        /// Parsed form used by IsNewer; pre is an empty string when the version has no suffix.
        /// </summary>
        sealed class VersionParts { public long[] numbers; public string pre; }
        public PublishedGameRelease Available { get; private set; }
        public PublishedGameRelease Latest { get; private set; }
        /// <summary>
        /// Incremented on every accepted Receive and every Dismiss, so a caller can compare it with
        /// a stored value to notice any change.
        /// </summary>
        public int Revision { get; private set; }
        public bool Visible => Available != null && Available.id != dismissedId;

        private string dismissedId;
        private string notifiedId;

        public bool NeedsPrompt => Available != null && Available.id != notifiedId;
        public void Notified() => notifiedId = Available?.id;

        public void Dismiss(string id = null)
        {
            // An explicit id dismisses that release even if it is not the current one. Both ids
            // are set, so the dismissed release neither shows nor prompts.
            dismissedId = notifiedId = id ?? Available?.id;
            Revision++;
        }

        public bool Receive(string json, string installedVersion)
        {
            // Input that is empty, longer than 65536 characters or has no release key is rejected
            // before deserializing, leaving all state unchanged.
            if (string.IsNullOrEmpty(json) || json.Length > 65536 ||
                !Regex.IsMatch(json, "\"release\"\\s*:")) return false;
            // An explicit null release counts as a successful update that clears both Latest and
            // Available.
            if (Regex.IsMatch(json, "\"release\"\\s*:\\s*null"))
            {
                Latest = Available = null;
                Revision++;
                return true;
            }
            Envelope envelope;
            try { envelope = JsonUtility.FromJson<Envelope>(json); }
            catch (ArgumentException) { return false; }
            if (envelope == null) return false;
            var release = envelope.release;
            if (release != null)
            {
                // Any failed check returns false and leaves Latest, Available and Revision
                // unchanged.
                if (release.privateBuild || !release.verified || string.IsNullOrWhiteSpace(release.id) ||
                    string.IsNullOrWhiteSpace(release.published_at) || Parse(release.version) == null ||
                    (release.notes?.Length ?? 0) > 10000) return false;
            }
            Latest = release;
            // Latest keeps any valid release, even an older one. Available is set only when
            // IsNewer ranks it above the installed version, so an unparsable installed version
            // yields null.
            Available = release != null && IsNewer(release.version, installedVersion) ? release : null;
            Revision++;
            return true;
        }

        static VersionParts Parse(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 100) return null;
            var match = VersionPattern.Match(value);
            if (!match.Success) return null;
            var parsed = new VersionParts { numbers = new long[3], pre = match.Groups[4].Value };
            for (int i = 0; i < 3; i++)
                if (!long.TryParse(match.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed.numbers[i])) return null;
            // Rejects any suffix part that is a zero followed by more digits, such as 01.
            foreach (string part in parsed.pre.Split('.')) if (Regex.IsMatch(part, @"^0\d+$")) return null;
            return parsed;
        }

        /// <summary>
        /// Returns true only when both versions parse and the candidate ranks strictly higher. For
        /// example, 1.2.0 against 1.2.0-rc.1 is true, because a version without a suffix outranks
        /// the same numbers with one.
        /// </summary>
        public static bool IsNewer(string candidate, string installed)
        {
            var a = Parse(candidate); var b = Parse(installed);
            if (a == null || b == null) return false;
            for (int i = 0; i < 3; i++)
                if (a.numbers[i] != b.numbers[i]) return a.numbers[i] > b.numbers[i];
            if (a.pre == b.pre) return false;
            if (a.pre == "") return true; if (b.pre == "") return false;
            var left = a.pre.Split('.'); var right = b.pre.Split('.');
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                if (left[i] == right[i]) continue;
                // A purely numeric part ranks below an alphanumeric one. Two numeric parts compare
                // by length first, so 10 beats 9, and then ordinally.
                bool numericLeft = Regex.IsMatch(left[i], @"^(0|[1-9]\d*)$"); bool numericRight = Regex.IsMatch(right[i], @"^(0|[1-9]\d*)$");
                if (numericLeft != numericRight) return !numericLeft;
                if (numericLeft && left[i].Length != right[i].Length) return left[i].Length > right[i].Length;
                return string.CompareOrdinal(left[i], right[i]) > 0;
            }
            // When every shared part matches, the longer list wins, so alpha.1 beats alpha.
            return left.Length > right.Length;
        }
    }
}
