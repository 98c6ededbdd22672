/*
 * Fixes the practice yard's layout as static positions, most measured along z from the start, and
 * tracks a prepared PC build announced in a shared folder. The far edge of the bed is derived from
 * tuning by Fit, and every position built on BedFar is recomputed on each read. For the build,
 * Poll reads the announcement, Receive parses it, Valid checks its shape, and Newer compares it
 * with the installed version. Set publishes the result as Available and bumps Revision. Rejected
 * ids, and builds with a plan or state file beside them, are cleared rather than offered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Torrinex
{
    /// <summary>
    /// Properties built on BedFar move whenever Fit changes it, so layout code should call Fit
    /// before reading them; the instance fields hold the scene objects that were built.
    /// </summary>
    public sealed class PracticeYardLayout
    {
        public const float HalfWidth = 16f;
        public const float Back = -10f;
        public const float WallHeight = 7f;
        /// <summary>
        /// With the default BedFar of 23 this is 42.
        /// </summary>
        public static float Far => BedFar + 19f;
        public const float BedNear = 18f;
        /// <summary>
        /// The default 23 is BedNear plus 5, the smallest span Fit allows.
        /// </summary>
        static float bedFar = 23f;
        public static float BedFar { get => bedFar; private set => bedFar = value; }
        public static Vector3 FarMark => new(0, 0, BedFar + 8);
        public const float BedDepth = 1.2f;
        public static readonly Vector3 Start = new(0, 0, 0f);
        public static readonly Vector3 PartnerSpot = new(-5.5f, 0, 6f);
        public static Vector3 Hoop => new(0, 2.8f, Far - 6f);
        public static readonly Vector3 Mark = new(0, 0, 14);
        public Transform root, bedLeaves;
        public GameObject mark, farMark, dashMark, column, glideLane, springMark, liftRing, launchTray;
        public const float ColumnHeight = 6.5f;
        /// <summary>
        /// Air time under constant gravity is 2 * jump / gravity, multiplied here by sprinting
        /// ground speed; with speed 5, multiplier 1.5, jump 6 and gravity 20 that is 0.6 s and 4.5
        /// units. The .1 floors keep a zero or negative tuning from dividing by zero.
        /// </summary>
        public static float SingleJumpDistance(MagicTuning t)
        {
            float gravity = Mathf.Max(.1f, t.freestyleGravity), jump = Mathf.Max(.1f, t.freestyleJumpSpeed);
            return t.moveSpeed * t.sprintSpeedMultiplier * (2 * jump / gravity);
        }
        /// <summary>
        /// The bed spans 1.35 times a single jump plus one unit, clamped to 5..16; the 4.5 example
        /// gives 7.075, so BedFar becomes 25.075.
        /// </summary>
        public static void Fit(MagicTuning t) => BedFar = BedNear + Mathf.Clamp(SingleJumpDistance(t) * 1.35f + 1f, 5, HalfWidth);
        public static Vector3 LiftStart => new(-3f, 0, BedFar + 5f);
        public static Vector3 LiftRing => LiftStart + Vector3.up * 4.8f;
        public static Vector3 DashMark => new(-7.5f, 0, Far - 5f);
        public static Vector3 Column => new(6, 0, BedFar + 6f);
        public static Vector3 ColumnTop => Column + Vector3.up * ColumnHeight;

        public static Vector3 SkyStart => new(-5, 0, 13);
        public static Vector3 SkyForward => Vector3.forward;
        /// <summary>
        /// Hangs over the middle of the bed, z 20.5 with the default BedFar.
        /// </summary>
        public static Vector3 SkyHoop => new(-5, 4.3f, (BedNear + BedFar) * .5f);
        /// <summary>
        /// Cross(up, forward) is +x, so this sits 1.1 ahead, .95 to the right and 1.15 up: (-4.05,
        /// 1.15, 14.1).
        /// </summary>
        public static Vector3 LaunchEmber => SkyStart + SkyForward * 1.1f +
            Vector3.Cross(Vector3.up, SkyForward) * .95f + Vector3.up * 1.15f;
    }

    [Serializable]
    public sealed class PreparedPcFile
    {
        /// <summary>
        /// A path relative to the build; Valid requires after to be a 64-character lowercase hex
        /// digest and before to be one too or the literal "absent".
        /// </summary>
        public string path;
        public string before, after;
    }

    [Serializable]
    public sealed class PreparedPcBuild
    {
        /// <summary>
        /// JsonUtility fills these public fields by name; Valid requires id, sha256, executable and
        /// engine to be digests.
        /// </summary>
        public string owner, id, version, app, sha256, executable, engine, compiled;
        public long bytes;
        public PreparedPcFile[] files;
    }

    public sealed partial class PreparedPcUpdate
    {
        public const string Folder = "C:/Users/Public/Games/SyrinorQuick";
        public const string Owner = "syrinor-quick-v1";
        // The build announced in Folder; the manifest a build carries of its own; and, beside a build
        // under its id, the plan and state an install leaves behind (a build found with either was tried).
        const string UpdateInfoFile = "update.json", ManifestFile = "build-manifest.json", PlanFile = "plan.json", StateFile = "state.json";
        public PreparedPcBuild Available { get; private set; }
        /// <summary>
        /// Goes up when Available changes to a different id and on every Dismiss, so a view can
        /// redraw by comparing it.
        /// </summary>
        public int Revision { get; private set; }
        /// <summary>
        /// Notified only stops the prompt, while Dismiss also hides the build; a new id makes both
        /// true again.
        /// </summary>
        public bool NeedsPrompt => Available is not null && notified != Available.id;
        public bool Visible => Available is not null && dismissed != Available.id;
        public void Notified() => notified = Available?.id;
        public void Dismiss(string id = null) { notified = dismissed = id ?? Available?.id; Revision++; }
        readonly HashSet<string> rejected = new();
        string notified, dismissed;

        public void Reject(string id)
        {
            // Null ids are ignored; adding an id twice is harmless because it is a set.
            if (id is null) return;
            rejected.Add(id);
            if (Available?.id == id) Set(null);
        }

        /// <summary>
        /// Only lowercase hex passes, so an uppercase digest fails.
        /// </summary>
        public static bool Digest(string value) => value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9a-f]{64}$");
        public static bool Valid(PreparedPcBuild value, string app)
        {
            // The version must be dotted numbers with an optional "-s.N" and build metadata, e.g.
            // "1.2.3-s.4+b.7". The app paths are compared without trailing slashes and with
            // backslashes made forward slashes, ignoring case, so "C:\Game\" equals "c:/game".
            // Size is 1 byte to 1 GiB, with 1 to 4096 files.
            if (value is null || value.owner != Owner || value.id is null || !System.Text.RegularExpressions.Regex.IsMatch(value.id, "^[0-9a-f]{64}$") ||
                value.version is null || !System.Text.RegularExpressions.Regex.IsMatch(value.version, @"^[0-9]+(?:\.[0-9]+)*(?:-s\.[0-9]+(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?)?$") ||
                !string.Equals(value.app?.TrimEnd('/', '\\').Replace('\\', '/'), app?.TrimEnd('/', '\\').Replace('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
                !Digest(value.sha256) || !Digest(value.executable) || !Digest(value.engine) ||
                value.bytes <= 0 || value.bytes > 1073741824 || value.files == null || value.files.Length == 0 || value.files.Length > 4096)
                return false;
            // The comparison ignores case, so "A.txt" and "a.txt" count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each path is rejected if it is absolute, has a drive letter, a "." or ".." segment,
            // a trailing slash, "?", NUL, a Windows device name as any segment, or a manifest
            // name.
            foreach (var file in value.files)
                if (file == null || string.IsNullOrEmpty(file.path) || file.path.Length > 240 || file.path.Contains("\0") ||
                    file.path.StartsWith("/") || file.path.Contains("../") || file.path.Contains("..\\") || file.path.Contains("?") ||
                    file.path.EndsWith("/") || System.Text.RegularExpressions.Regex.IsMatch(file.path, "(?:^|/)[.]{1,2}(?:/|$)") ||
                    System.Text.RegularExpressions.Regex.IsMatch(file.path, "^[A-Za-z]:") ||
                    System.Text.RegularExpressions.Regex.IsMatch(file.path, @"(?:^|/)(?:con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\.|/|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                    file.path.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
                    file.path.Equals(ManifestFile, StringComparison.OrdinalIgnoreCase) ||
                    !seen.Add(file.path) || !Digest(file.after) || (file.before != "absent" && !Digest(file.before)))
                    return false;
            return true;
        }

        public bool Receive(string json, string app, string installedVersion)
        {
            // Text over 1 MiB is refused before parsing.
            if (string.IsNullOrEmpty(json) || json.Length > 1048576) return false;
            PreparedPcBuild value;
            try { value = JsonUtility.FromJson<PreparedPcBuild>(json); }
            catch (ArgumentException) { return false; }
            if (!Valid(value, app)) return false;
            // A valid but older or rejected build still returns true and clears Available; the
            // result only reports that the text was well formed.
            Set(Newer(value.version, installedVersion) && !rejected.Contains(value.id) ? value : null);
            return true;
        }
        /// <summary>
        /// When ReleaseUpdate.IsNewer says no, equal versions before "+" still count as newer if
        /// the installed one has no metadata, or if both carry metadata and the candidate's sorts
        /// later. Example: installed "1.2.0-s.3+s.4", candidate "1.2.0-s.3+s.5".
        /// </summary>
        static bool Newer(string candidate, string installed)
        {
            if (ReleaseUpdate.IsNewer(candidate, installed)) return true;
            if (string.IsNullOrEmpty(installed)) return false;
            string[] cand = candidate.Split('+'), cur = installed.TrimStart('v').Split('+');
            if (cand[0] != cur[0]) return false;
            if (cur.Length == 1) return true;
            return cur.Length == 2 && cand.Length == 2 && System.Text.RegularExpressions.Regex.IsMatch(cur[1], @"^s\.[0-9]+$") && string.CompareOrdinal(cand[1], cur[1]) > 0;
        }
        /// <summary>
        /// Re-reading the same build leaves Revision alone, so polling does not keep signalling a
        /// change.
        /// </summary>
        void Set(PreparedPcBuild value) { if (Available?.id != value?.id) { Available = value; Revision++; } }

        public void Poll()
        {
            // Polling happens only when DeveloperFiles.On is set.
            if (!DeveloperFiles.On) return;
            Poll(Folder, GameUpdater.AppPath, Application.version);
        }

        public void Poll(string folder, string app, string installedVersion)
        {
            try
            {
                string info = System.IO.Path.Combine(folder, UpdateInfoFile);
                // A missing announcement clears the build, but an oversized or invalid one leaves
                // the previous Available as it was.
                if (!System.IO.File.Exists(info)) { Set(null); return; }
                if (new System.IO.FileInfo(info).Length > 1048576) return;
                if (!Receive(System.IO.File.ReadAllText(info), app, installedVersion)) return;
                // Files under folder/id mean an install of this build was already tried, so it is
                // rejected.
                if (Available != null && (System.IO.File.Exists(System.IO.Path.Combine(folder, Available.id, PlanFile)) ||
                    System.IO.File.Exists(System.IO.Path.Combine(folder, Available.id, StateFile)))) Reject(Available.id);
            }
            catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException) { }
        }
    }

}
