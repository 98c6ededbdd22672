/*
 * Renders one replay clip to a video file in an unattended Unity run. Begin reads the job path
 * from the command line and, when there is one, creates a persistent runner object. Its Start
 * coroutine steps Run under a hard time limit, turns any exception into a "failed" status and an
 * exit code of 1, and otherwise exits with 0. Run waits for the Courtyard, asks ClipPlanner for a
 * single-shot plan and hands it to a MatchReplayViewer export. While the export runs, Run watches
 * for a cancel file and writes a JSON status file about once a second.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Builds a single-shot camera plan for a clip from recorded replay data. A player's own
    /// recorded camera is ridden when enough of it was captured; otherwise a fixed view is used.
    /// </summary>
    public static class ClipPlanner
    {
        public static ReplayCinematic Plan(MatchReplayData data, ClipRenderJob job)
        {
            // A replay needs at least two frames to be usable.
            if (data == null || data.frames == null || data.frames.Count < 2)
            {
                throw new InvalidDataException("Replay has no practical match data");
            }
            // Start is clamped into [0, Duration], but end is only capped from above. For example,
            // start -3 and end 100 on a 60 s replay give 0 to 60; start 59.8 gives 0.2 s and
            // throws.
            float start = Mathf.Clamp(job.start, 0f, data.Duration);
            float end = Mathf.Min(job.end, data.Duration);
            if (end - start < 0.5f) throw new InvalidDataException("Clip interval is too short");
            float duration = end - start;
            // Player0 maps to seat 0 and Player1 to seat 1. Any other camera choice gives -1,
            // which leads to a fixed shot with an automatically chosen player.
            int riding = job.camera == ClipCamera.Player0 ? 0
                       : job.camera == ClipCamera.Player1 ? 1 : -1;
            // A seat's own camera is ridden only when enough of its frames in the interval were
            // recorded.
            bool seatRecorded = riding >= 0 && SeatRecorded(data, riding, start, end);
            var shot = seatRecorded ? Riding(data, riding, start, duration)
                                    : Fixed(data, start, duration, riding);
            // Produces names such as "Player0_12.00-18.50".
            shot.name = job.camera + "_" + start.ToString("0.00") + "-" + end.ToString("0.00");
            return new ReplayCinematic
            {
                width = job.width, height = job.height, fps = job.fps,
                shots = new[] { shot }
            };
        }

        private static bool SeatRecorded(MatchReplayData data, int seat, float start, float end)
        {
            // Counts frames over the inclusive range of frame indices that cover the interval.
            int first = data.FrameAt(start), last = data.FrameAt(end);
            int recorded = 0, total = 0;
            for (int i = first; i <= last; i++)
            {
                total++;
                if (data.frames[i].Camera(seat).recorded) recorded++;
            }
            // At least 80% must be recorded, so 10 frames need 8. The total > 0 check rejects an
            // empty range where last precedes first.
            return total > 0 && recorded >= total * 0.8f;
        }

        private static CinematicShot Riding(MatchReplayData data, int seat, float start, float duration)
        {
            // Caps the key count near 500 with a minimum step of 0.1 s. A 20 s clip steps 0.1 s,
            // giving about 201 keys. A 100 s clip steps about 0.2 s.
            float sample = Mathf.Max(0.1f, duration / 499f);
            var keys = new System.Collections.Generic.List<CinematicCameraKey>();
            for (float local = 0f; ; local += sample)
            {
                // The last step is clamped so a key lands exactly on the clip's end. The loop
                // breaks only after adding that key.
                float clamped = Mathf.Min(local, duration);
                var frame = data.frames[data.FrameAt(start + clamped)];
                var camera = frame.Camera(seat);
                // Frames without a recorded camera borrow the pose of the nearest recorded frame.
                if (!camera.recorded)
                {
                    frame = data.frames[NearestRecorded(data, seat, start + clamped)];
                    camera = frame.Camera(seat);
                }
                // The look-at target sits 10 units ahead along the recorded camera's forward axis.
                // An out-of-range field of view below is replaced by 60.
                var forward = camera.rotation * Vector3.forward;
                keys.Add(new CinematicCameraKey
                {
                    time = clamped,
                    position = camera.position,
                    target = camera.position + forward * 10f,
                    fov = camera.fieldOfView > 1f && camera.fieldOfView < 170f ? camera.fieldOfView : 60f,
                    moveEase = ReplayEase.Linear, zoomEase = ReplayEase.Linear
                });
                if (clamped >= duration) break;
            }
            return new CinematicShot
            {
                camera = CinematicCameraMode.RidingUser, subject = CinematicUserSelection.None,
                replayFrom = start, duration = duration, keys = keys.ToArray(),
                speed = new[] { new CinematicSpeedKey { time = 0f, speed = 1f, ease = ReplayEase.Linear } }
            };
        }

        private static int NearestRecorded(MatchReplayData data, int seat, float time)
        {
            int center = data.FrameAt(time);
            // Searches outward from the frame at the given time. At equal distance the earlier
            // frame wins. If no frame has a recorded camera, the centre frame is returned.
            for (int radius = 0; radius < data.frames.Count; radius++)
            {
                if (center - radius >= 0 && data.frames[center - radius].Camera(seat).recorded)
                    return center - radius;
                if (center + radius < data.frames.Count && data.frames[center + radius].Camera(seat).recorded)
                    return center + radius;
            }
            return center;
        }

        /// <summary>
        /// Fixed framing anchored on the selected user and turned toward the midpoint of the action.
        /// Without a selected user, the one that stays closer to the midpoint is chosen.
        /// </summary>
        private static CinematicShot Fixed(MatchReplayData data, float start, float duration,
                                           int seat)
        {
            int selected = seat;
            if (selected < 0)
            {
                float p0 = 0f, p1 = 0f;
                // Samples about 51 points across the clip and sums each player's distance to the
                // action point. The player with the smaller total is chosen, and ties go to player
                // 0.
                float sample = Mathf.Max(0.1f, duration / 50f);
                for (float t = 0f; t <= duration; t += sample)
                {
                    CinematicFraming.Subjects(data, start + t, out var a0, out var a1,
                        out var b, -1);
                    p0 += Vector3.Distance(a0, b);
                    p1 += Vector3.Distance(a1, b);
                }
                selected = p1 < p0 ? 1 : 0;
            }
            // The anchor and the action point are taken at the clip's midpoint only.
            CinematicFraming.Subjects(data, start + duration * .5f, out var p0b, out var p1b,
                out var mid, -1);
            var anchor = selected == 1 ? p1b : p0b;
            // Flattening keeps the yaw horizontal. Atan2(x, z) measures degrees around the
            // vertical axis from +z. A direction under 0.1 units long falls back to yaw 0.
            var direction = mid - anchor; direction.y = 0f;
            float yaw = direction.sqrMagnitude > .01f
                ? Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg : 0f;
            // The two keys sweep 24 degrees around the anchor while easing in slightly: radius 13
            // to 12, height 5 to 5.5, fov 60 to 58.
            return new CinematicShot
            {
                camera = CinematicCameraMode.Fixed,
                subject = selected == 1 ? CinematicUserSelection.Player1
                                        : CinematicUserSelection.Player0,
                replayFrom = start, duration = duration,
                speed = new[] { new CinematicSpeedKey { time = 0, speed = 1,
                    ease = ReplayEase.Linear } },
                keys = new[]
                {
                    new CinematicCameraKey { time = 0, yaw = yaw - 12f, radius = 13f,
                        height = 5f, fov = 60f },
                    new CinematicCameraKey { time = duration, yaw = yaw + 12f,
                        radius = 12f, height = 5.5f, fov = 58f }
                }
            };
        }
    }

    /// <summary>
    /// Launches the real replay simulation and exporter inside a Unity process in batch mode.
    /// It exposes only completed file metadata; callers never inspect scene or simulation state.
    /// </summary>
    public sealed class ClipRenderRunner : MonoBehaviour
    {
        /// <summary>
        /// Limit for the Courtyard menu to appear, separate from the 45 minute total limit below.
        /// </summary>
        const float CourtyardTimeoutSeconds = 120f;
        const float TotalTimeoutSeconds = 45f * 60f;
        private string jobPath;
        private ClipRenderJob job;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Configure()
        {
            // Outside clip render mode the session settings are left untouched.
            if (!ClipRenderMode.Active) return;
            GameSession.SessionScheme = Torrinex.ControlScheme.Freestyle;
            GameSession.SessionPlayers = SecondPlayerMode.Gamepad;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            string path;
            // A malformed argument ends the process with exit code 2. A null path means no render
            // was requested, so the game runs normally.
            try { path = ClipRenderMode.JobPath(Environment.GetCommandLineArgs()); }
            catch (ArgumentException e)
            {
                Debug.LogError("BatchRenderer ❌ " + e.Message);
                Application.Quit(2);
                return;
            }
            if (path == null) return;
            var runner = new GameObject("ClipRenderRunner");
            // Keeps the runner alive across scene loads during the render.
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<ClipRenderRunner>().jobPath = path;
        }

        private void Write(string state, float progress, string error = "", string output = "")
        {
            // Without a status path nothing is reported. The file is written to a temporary name
            // and then swapped in, so readers see a complete document. Errors are only logged so
            // that reporting can't abort the render.
            if (job?.status == null) return;
            try
            {
                string temp = job.status + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(new ClipRenderStatus
                {
                    state = state, progress = progress, error = error, output = output
                }));
                if (File.Exists(job.status)) File.Delete(job.status);
                File.Move(temp, job.status);
            }
            catch (Exception e) { Debug.LogWarning("BatchRenderer status ⚠ " + e.Message); }
        }

        private IEnumerator Start()
        {
            // Run is stepped by hand because C# forbids yield inside a try block that has a catch
            // clause. Wrapping each MoveNext lets any failure in Run be caught here.
            var worker = Run();
            float deadline = Time.realtimeSinceStartup + TotalTimeoutSeconds;
            while (true)
            {
                object current;
                try
                {
                    // The deadline is checked between steps, so one long step is not interrupted.
                    if (Time.realtimeSinceStartup > deadline)
                        throw new TimeoutException("Batch render exceeded its 45 minute hard limit");
                    if (!worker.MoveNext()) break;
                    current = worker.Current;
                }
                catch (Exception e)
                {
                    Debug.LogError("BatchRenderer ❌ " + e);
                    Write("failed", 0f, e.Message);
                    Application.Quit(1);
                    yield break;
                }
                yield return current;
            }
            Application.Quit(0);
        }

        private IEnumerator Run()
        {
            // If reading or parsing fails, job stays null and the failure status write is skipped.
            job = JsonUtility.FromJson<ClipRenderJob>(File.ReadAllText(jobPath));
            job.Validate();
            Write("starting", 0f);

            Courtyard courtyard = null;
            float sessionDeadline = Time.realtimeSinceStartup + CourtyardTimeoutSeconds;
            while (true)
            {
                // Polls once per frame until the Courtyard and its Menu and Wizard exist, or the
                // 120 s limit passes.
                courtyard = FindFirstObjectByType<Courtyard>();
                if (courtyard != null && courtyard.Menu != null && courtyard.Wizard != null) break;
                if (Time.realtimeSinceStartup > sessionDeadline)
                    throw new TimeoutException("Practical offline session did not provide the Courtyard menu");
                yield return null;
            }
            yield return null;

            var data = MatchArchive.Load(job.replay);
            var plan = ClipPlanner.Plan(data, job);
            // The plan is checked against the replay's length before the scene is changed.
            plan.Validate(data.Duration);
            courtyard.Menu.Close();
            courtyard.Menu.Pause();
            courtyard.Menu.Close();

            var host = new GameObject("BatchMatchHost");
            var viewer = host.AddComponent<MatchReplayViewer>();
            viewer.Build(data, courtyard);
            viewer.Playing = false;
            // Exports go into the output file's directory, which is created if missing.
            viewer.ExportDirectory = Path.GetDirectoryName(job.output);
            Directory.CreateDirectory(viewer.ExportDirectory);
            // The wizards' looks finish preparing before the first frame is captured, as in the render worker.
            while (viewer.PreparingLooks) yield return null;
            viewer.ExportCinematic(plan);
            // If the export did not start, the viewer's notice becomes the failure message.
            if (!viewer.Exporting) throw new InvalidOperationException(viewer.Notice);

            // Zero makes the first pass write a status at once. Later writes are spaced at least
            // one second apart.
            float nextWrite = 0f;
            while (viewer.Exporting)
            {
                // A cancel file stops the export. Run then waits for the exporter to finish
                // winding down, and Start exits with code 0.
                if (File.Exists(job.CancelPath))
                {
                    viewer.CancelExport();
                    Write("cancelled", viewer.ExportProgress);
                    while (viewer.Exporting) yield return null;
                    yield break;
                }
                if (Time.realtimeSinceStartup >= nextWrite)
                {
                    Write("rendering", viewer.ExportProgress);
                    nextWrite = Time.realtimeSinceStartup + 1f;
                }
                yield return null;
            }
            // A finished export is accepted only if the reported file exists.
            if (viewer.LastExportPath == null || !File.Exists(viewer.LastExportPath))
                throw new IOException(string.IsNullOrEmpty(viewer.Notice)
                    ? "Exporter finished without producing an MP4" : viewer.Notice);
            var source = Path.GetFullPath(viewer.LastExportPath);
            var target = Path.GetFullPath(job.output);
            // Full paths are compared without regard to case. Only when they differ is the target
            // replaced and the file moved.
            if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(target)) File.Delete(target);
                File.Move(source, target);
            }
            // The final status carries progress 1 and the output path.
            Write("complete", 1f, "", target);
            Debug.Log("BatchRenderer ✅ " + target);
        }
    }
}
