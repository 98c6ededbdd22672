/*
 * Checks that a published release's installer may be downloaded and installed, then checks the
 * downloaded file. Artifact vets the release record and picks the platform's file. Snapshot copies
 * that file into a detached record. ValidResolution checks a resolution reply against the vetted
 * file, and Verify checks the bytes on disk by size and SHA-256. IsJob recognises owned work
 * folders, and Quote builds a quoted command-line argument.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Torrinex
{
    public static class GameUpdatePlan
    {
        /// <summary>
        /// 1 GiB (2^30 bytes); any artifact larger than this is rejected.
        /// </summary>
        public const long MaximumBytes = 1L << 30;
        public const string Owner = "syrinor-update-v1";
        public const string PublicOrigin = "https://downloads.example";
        public const string R2Origin = "https://YOUR_ACCOUNT_ID.r2.cloudflarestorage.com";
        public const string R2Bucket = "syrinor-downloads";
        /// <summary>
        /// ValidResolution accepts a reply only when schema is 1.
        /// </summary>
        [Serializable] public sealed class Resolution { public int schema; public string version; public string url; public ReleaseFile artifact; }
        public static ReleaseFile Artifact(PublishedGameRelease release, bool windows)
        {
            // Accepts only a verified release with a publish time and a plain three-part numeric
            // version such as 1.4.2, so "v1.4.2" or "1.4.2-beta" return null.
            if (release == null || !release.verified || string.IsNullOrEmpty(release.published_at) || !Regex.IsMatch(release.version ?? "", @"^[0-9]+\.[0-9]+\.[0-9]+$")) return null;
            ReleaseFile file = windows ? release.files?.installer : release.files?.macInstaller;
            string[] names = windows ? new[] { "Syrinor-Windows-x64.exe", "Syrinor-Setup.exe" } : new[] { "Syrinor-MacOS.zip", "Syrinor-mac.zip" };
            // For version 1.4.2 and file Syrinor-Setup.exe the expected path is
            // releases/1.4.2/Syrinor-Setup.exe. A private build instead uses
            // releases/private/<id>/<name>.
            string expected = release.privateBuild ? "releases/private/" + release.id + "/" + file?.name : "releases/" + release.version + "/" + file?.name;
            // Private ids must be "pr_" followed by exactly 16 lowercase hex digits.
            if (release.privateBuild && !Regex.IsMatch(release.id ?? "", @"^pr_[0-9a-f]{16}$")) return null;
            // The file must use one of the platform's two allowed names and sit at the expected
            // path. Its size must be 1 to MaximumBytes, and its hash must be 64 lowercase hex
            // digits.
            if (file == null || Array.IndexOf(names, file.name) < 0 || file.path != expected || file.bytes <= 0 || file.bytes > MaximumBytes || !Regex.IsMatch(file.sha256 ?? "", "^[0-9a-f]{64}$")) return null;
            return file;
        }
        public static string ResolutionUrl(PublishedGameRelease release, bool windows) => PublicOrigin + "/downloads/public-releases/" + Uri.EscapeDataString(release.version) + "/" + (windows ? "Syrinor-Windows-x64.exe" : "Syrinor-MacOS.zip");
        public static string CanonicalUrl(ReleaseFile artifact) => R2Origin + "/" + R2Bucket + "/" + artifact.path;
        /// <summary>
        /// Private builds never pass. The name, path and size must match the vetted file exactly,
        /// while the hash is compared ignoring case.
        /// </summary>
        public static bool ValidResolution(Resolution resolution, PublishedGameRelease selected, ReleaseFile file) =>
            file != null && selected != null && !selected.privateBuild && resolution != null && resolution.schema == 1 && resolution.version == selected.version && resolution.artifact != null && resolution.artifact.name == file.name && resolution.artifact.path == file.path && resolution.artifact.bytes == file.bytes && string.Equals(resolution.artifact.sha256, file.sha256, StringComparison.OrdinalIgnoreCase) && ValidPublicDestination(resolution.url, file);
        public static bool ValidPublicDestination(string value, ReleaseFile file)
        {
            // Rejects empty or over-long values, backslashes, fragments and any space, tab or line
            // break before parsing the URL.
            if (file == null || string.IsNullOrEmpty(value) || value.Length > 8192 || value.IndexOf('\\') >= 0 || value.IndexOf('#') >= 0 || value.IndexOfAny(new[] { '\r', '\n', '\t', ' ' }) >= 0) return false;
            if (value == CanonicalUrl(file)) return true;
            string prefix = R2Origin + "/" + R2Bucket + "/" + file.path + "?";
            // Otherwise only the canonical URL plus a non-empty query passes. It must parse as
            // absolute https with no user info and the default port.
            return value.StartsWith(prefix, StringComparison.Ordinal) && value.Length > prefix.Length && Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) && uri.IsDefaultPort && string.IsNullOrEmpty(uri.Fragment);
        }
        public static PublishedGameRelease Snapshot(PublishedGameRelease release, bool windows)
        {
            ReleaseFile artifact = Artifact(release, windows);
            if (artifact == null) return null;
            // Copies the fields so later changes to the input release cannot alter the snapshot.
            ReleaseFile copy = new ReleaseFile { name = artifact.name, path = artifact.path, bytes = artifact.bytes, sha256 = artifact.sha256 };
            // Only the requested platform's slot is filled; the other stays null.
            return new PublishedGameRelease { id = release.id, version = release.version, verified = release.verified, published_at = release.published_at, privateBuild = release.privateBuild, files = new ReleaseFiles { installer = windows ? copy : null, macInstaller = windows ? null : copy } };
        }
        /// <summary>
        /// Strips a leading v and any trailing .0 groups: "v1.2.0" becomes "1.2", and "1.0.0"
        /// becomes "1".
        /// </summary>
        public static string AppVersion(string version) => Regex.Replace(version.TrimStart('v'), @"(?:\.0)+$", "");
        public static bool Verify(string path, ReleaseFile artifact)
        {
            // Comparing size first skips hashing a file that cannot match.
            if (new FileInfo(path).Length != artifact.bytes) return false;
            // BitConverter gives dashed uppercase hex; dashes are removed and case ignored.
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), artifact.sha256, StringComparison.OrdinalIgnoreCase);
        }
        public static bool IsJob(string root, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A job must be a direct child of root with a name like "install-abc12345". It must
            // not be a reparse point, and its owner.txt must equal Owner exactly. IO, access and
            // argument errors count as not a job.
            try { return Path.GetDirectoryName(Path.GetFullPath(path)) == Path.GetFullPath(root) && Regex.IsMatch(Path.GetFileName(path), "^[a-z]+-[A-Za-z0-9_-]{8,128}$") && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 && File.ReadAllText(Path.Combine(path, "owner.txt")) == Owner; } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { return false; }
        }
        public static string Quote(string value)
        {
            // Backslashes are counted, not written, until the next character shows whether they
            // precede a quote.
            StringBuilder builder = new StringBuilder("\""); int slashes = 0;
            foreach (char character in value)
            {
                if (character == '\\') { slashes++; continue; }
                // Before a quote, n backslashes become 2n+1, so a\"b becomes a\\\"b. Elsewhere
                // they stay as they are.
                builder.Append('\\', character == '"' ? slashes * 2 + 1 : slashes); slashes = 0; builder.Append(character);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            return builder.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
