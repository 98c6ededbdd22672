/*
 * Decides whether the running build is a private development build and keeps, per account, a
 * private release offered by a server, along with whether the user was prompted about it or
 * dismissed it. Receive turns a server JSON reply into Available and increments Revision on each
 * accepted change so observers can notice. SetAccount clears that state when the account changes.
 * DownloadUrl checks that a download link has the expected host, path and query form for the
 * release's platform artifact.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Account-authorized availability of private development builds.
    /// </summary>
    public sealed class PrivateBuildUpdate
    {
        public const string Api = "https://api.buildhost.example/dev-builds/";
        public const string InstalledKey = "syrinor.private-build.version";

        /// <summary>
        /// Compares the application version with a receipt kept in player prefs and with an
        /// optional bundled text resource.
        /// </summary>
        public static bool IsPrivateInstallation => IsPrivateVersion(
            Application.version, PlayerPrefs.GetString(InstalledKey, ""),
            Resources.Load<TextAsset>("internal/dev-version")?.text);
        public static bool IsDevelopmentVersion(string installed, string receipt, string bundled)
        {
            if (IsPrivateVersion(installed, receipt, bundled)) return true;
            // If the private check fails, a version still counts as development when a token such
            // as dev, nightly, rc or test sits between separators or string ends. For example
            // "1.4.0-rc.2" matches through "-rc.", but "1.4.0-testbed" does not, because "test" is
            // followed by a letter.
            return Regex.IsMatch(installed ?? "", @"(^|[.+_-])(dev|develop|development|nightly|prerelease|pre|rc|test|testing)([.+_-]|$)", RegexOptions.CultureInvariant);
        }
        public static bool IsPrivateVersion(string installed, string receipt, string bundled)
        {
            // An empty or null installed version returns false. A leading "v" is stripped before
            // comparing, so "v2.1.0" matches a receipt of "2.1.0".
            if (string.IsNullOrEmpty(installed)) return false;
            installed = installed.TrimStart('v');
            // A receipt marks a private download as installed; otherwise the bundled resource must name
            // exactly this version.
            return receipt == installed || (!string.IsNullOrWhiteSpace(bundled) &&
                Regex.IsMatch(bundled.Trim(), @"^v?\d+\.\d+\.\d+(?:\.\d+)?$") && bundled.Trim() == installed);
        }

        public PublishedGameRelease Available { get; private set; }
        public string Account { get; private set; }
        public int Revision { get; private set; }
        /// <summary>
        /// Both flags compare the offered release id with the last id notified or dismissed. A new
        /// release id reopens them, while the same id leaves them off.
        /// </summary>
        public bool NeedsPrompt => Available != null && Available.id != notified;
        public bool Visible => Available != null && Available.id != dismissed;
        public void Notified() => notified = Available?.id;
        /// <summary>
        /// Dismissing also marks the release as notified, so a dismissed release raises no further
        /// prompt.
        /// </summary>
        public void Dismiss() { notified = dismissed = Available?.id; Revision++; }
        public void SetAccount(string id)
        {
            // Setting the same account again does nothing. A different account drops the offered
            // release and both remembered ids.
            if (Account == id) return;
            Account = id; Available = null; notified = dismissed = null; Revision++;
        }
        string notified, dismissed;

        [Serializable] sealed class Envelope { public PublishedGameRelease release; }
        public bool Receive(string json, string installed, bool windows)
        {
            // A reply is rejected unless an installed version and an account are known, the body
            // is non-empty and at most 65536 characters, and it declares schema 1.
            if (string.IsNullOrEmpty(installed) || string.IsNullOrEmpty(Account) || string.IsNullOrEmpty(json)
                || json.Length > 65536 || !Regex.IsMatch(json, "\"schema\"\\s*:\\s*1")) return false;
            // An explicit null release is detected by pattern before parsing and clears the offer.
            if (Regex.IsMatch(json, "\"release\"\\s*:\\s*null")) { Available = null; Revision++; return true; }
            Envelope envelope;
            // JsonUtility throws ArgumentException on malformed JSON, and that is treated as a
            // rejected reply.
            try { envelope = JsonUtility.FromJson<Envelope>(json); } catch (ArgumentException) { return false; }
            var release = envelope?.release;
            // A release is accepted only if it is flagged private, has an artifact for this
            // platform, has notes of at most 10000 characters and has a non-blank label of at most
            // 80 characters.
            if (release == null || !release.privateBuild || GameUpdatePlan.Artifact(release, windows) == null
                || (release.notes?.Length ?? 0) > 10000 || string.IsNullOrWhiteSpace(release.label) || release.label.Length > 80) return false;
            // A release whose version equals the installed one, ignoring a leading "v", is
            // accepted but not offered.
            Available = release.version.TrimStart('v') == installed.TrimStart('v') ? null : release;
            Revision++; return true;
        }
        public static bool DownloadUrl(string value, PublishedGameRelease release, bool windows)
        {
            var artifact = GameUpdatePlan.Artifact(release, windows);
            // The link must be absolute HTTPS to the expected build host on its default port. It
            // must carry no user info or fragment, and its query must be at most 4096 characters.
            if (release == null || !release.privateBuild || artifact == null || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "api.buildhost.example" || !uri.IsDefaultPort
                || uri.UserInfo != "" || uri.Fragment != "" || uri.Query.Length > 4096) return false;
            string platform = windows ? "windows" : "web";
            // The path must name the release id, the platform, the artifact hash and the artifact
            // file name, in that order.
            if (uri.AbsolutePath != "/dev-builds/" + release.id + "/" + platform + "/" + artifact.sha256 + "/" + artifact.name) return false;
            // The query must be one "v1-" token, contain the platform between hyphens and contain
            // the release version without its leading "v" between hyphens. For example, version
            // "v2.0.1" requires "-2.0.1-".
            return Regex.IsMatch(uri.Query, @"^\?v1-[A-Za-z0-9._-]+$") && Regex.IsMatch(uri.Query, "-(windows|web)-")
                && Regex.IsMatch(uri.Query, "-" + Regex.Escape((release.version ?? "").TrimStart('v')) + "-");
        }
    }
}
