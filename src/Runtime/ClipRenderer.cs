/*
 * Describes an offline clip-render job and the status record for it, chosen through a command-line
 * flag. ClipRenderMode returns the path that follows --render-clip, and Active is true whenever
 * the flag appears, even when the path is missing. Validate checks the job's paths, time range and
 * camera name.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torrinex
{
    [Serializable] public sealed class ClipRenderJob
    {
        public string replay, output, status;
        public int width = 1080, height = 1920, fps = 60;
        public float start, end;
        public string camera = "cinema";

        /// <summary>
        /// For example, "/clips/a.mp4" gives "/clips/a.mp4.cancel".
        /// </summary>
        public string CancelPath => output + ".cancel";
        public void Validate()
        {
            // The replay, output and status paths must all be absolute.
            if (string.IsNullOrEmpty(replay) || string.IsNullOrEmpty(output)
                || string.IsNullOrEmpty(status) || !Path.IsPathRooted(replay)
                || !Path.IsPathRooted(output) || !Path.IsPathRooted(status))
                throw new InvalidDataException("Invalid clip render job.");
            // The clip must last from 0.5 to 120 seconds, so start 10 with end 10.4 is rejected.
            if (!float.IsFinite(start) || !float.IsFinite(end) || start < 0
                || end - start < 0.5f || end - start > 120f)
                throw new InvalidDataException("Invalid clip render range.");
            if (camera != "cinema" && camera != "replay" && camera != "follow")
                throw new InvalidDataException("Invalid render camera.");
        }
    }

    [Serializable] public sealed class ClipRenderStatus
    {
        public string state = "rendering", error = "", output = "";
        public float progress;
    }

    public static class ClipRenderMode
    {
        public const string Flag = "--render-clip";
        public static string JobPath(string[] args)
        {
            var index = Array.IndexOf(args, Flag);
            if (index < 0) return null;
            // Only the first flag counts. A following argument that starts with "--" is treated as
            // a missing path.
            if (index + 1 >= args.Length || args[index + 1].StartsWith("--",
                    StringComparison.Ordinal))
                throw new ArgumentException("Clip render needs a job path.");
            return args[index + 1];
        }
        public static bool Active
        {
            get
            {
                try { return JobPath(Environment.GetCommandLineArgs()) != null; }
                catch (ArgumentException) { return true; }
            }
        }
    }
}
