/*
 * Watches real frame times while the player is actively in the courtyard and, when rendering is
 * slow, steps the display preferences down one notch at a time. A hidden, persistent Watcher
 * created after the first scene load collects ten-second windows, splitting long stalls from
 * ordinary frames. At the end of each window it asks Slow whether the average is the renderer's
 * fault, and only after two slow windows in a row does it call StepDown. The new settings are then
 * previewed, saved, logged and reported, followed by a cooldown. StartingPoint, Describe and
 * StepDown are pure helpers that work on copies of GraphicsOptions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // Measures frame times. When rendering stays slow for consecutive windows,
    // it makes one graphics preference more efficient and applies it immediately.
    public static class GraphicsAdapter
    {
        public const double SlowFrameMs = 20d;
        public const double WindowSeconds = 10d;
        public const double StallMs = 250d;
        public const int SlowWindowsToStep = 2;
        /// <summary>
        /// Render scales in ascending order; StepDown depends on that order, because moving one
        /// index lower is what makes the scale smaller.
        /// </summary>
        private static readonly float[] Scales = { 0.75f, 0.85f, 1f, 1.25f, 1.5f };

        /// <summary>Returns the next more efficient preference, or null at the
        /// lowest setting. Pure: no player-facing state or service calls.</summary>
        public static GraphicsOptions StepDown(GraphicsOptions o)
        {
            // Only one setting changes per call: quality first, then anti-aliasing, then scale.
            var next = o.Copy();
            if (next.quality > 0) { next.quality--; return next; }
            // Anti-aliasing drops by one level: anything above 4 becomes 4, 4 becomes 2, and 2 or
            // 3 becomes 1.
            if (next.msaa > 1) { next.msaa = next.msaa > 4 ? 4 : next.msaa == 4 ? 2 : 1; return next; }
            // Snaps a free-form scale to the nearest table entry before stepping down. For
            // example, 1.1 is nearest to 1.0 (index 2), so the result is 0.85. Because OrderBy is
            // stable, a tie goes to the lower entry.
            int i = System.Array.IndexOf(Scales, System.Linq.Enumerable.First(
                System.Linq.Enumerable.OrderBy(Scales, s => System.Math.Abs(s - next.scale))));
            if (i > 0) { next.scale = Scales[i - 1]; return next; }
            // Returns null only when quality is 0, msaa is at most 1 and the scale is already at
            // 0.75.
            return null;
        }

        // Plain-words summary of a preference for the notice and the diagnostic.
        public static string Describe(GraphicsOptions o)
        {
            // The quality value indexes this four-entry array, so it must be between 0 and 3 or
            // this line throws.
            string quality = new[] { "Big image", "Large image", "Standard", "Fast image" }[o.quality];
            string msaa = o.msaa == 1 ? "Smooth edges off" : o.msaa + "\u00d7 smooth edges";
            return quality + " \u00b7 " + msaa + " \u00b7 scale " + Mathf.RoundToInt(o.scale * 100f) + "%";
        }

        public static bool Slow(double averageMs, GraphicsOptions o, double refreshHz)
        {
            // An average at or below 20 ms is never slow.
            if (averageMs <= SlowFrameMs)
            {
                return false;
            }

            // This is the frame time the chosen cap itself forces, from vsync at the display
            // refresh or from the fps limit; 0 means no cap. The window counts as slow only when
            // that cap is under 20 ms. For example, a 25 ms average at 60 Hz vsync (16.7 ms) is
            // slow, but the same average under a 30 fps cap (33.3 ms) is not.
            double frame = o.vsync
                ? refreshHz > 0 ? 1000d / refreshHz : 0
                : o.fps > 0 ? 1000d / o.fps : 0;
            return frame < SlowFrameMs;
        }

        /// <summary>One step below the given settings when the hardware report
        /// names a weak device or little graphics memory; otherwise returns the
        /// settings unchanged. Pure: no saving, no UI.</summary>
        public static GraphicsOptions StartingPoint(GraphicsOptions o, string graphicsDevice, int graphicsMemoryMb)
        {
            string device = (graphicsDevice ?? string.Empty).ToLowerInvariant();
            bool shared = graphicsMemoryMb > 0 && graphicsMemoryMb <= 2048;
            // The device name is lowercased above, so each of these substring checks ignores case.
            // An unknown memory size of 0 or less never counts as shared.
            bool slow = device.Contains("intel") && (device.Contains("uhd") || device.Contains("hd graphics") || device.Contains("610"))
                || device.Contains("vega 3") || device.Contains("vega 8")
                || (device.Contains("radeon") && !device.Contains(" rx ") && !device.Contains("vega 8 "))
                || device.Contains("mali-g");
            if (!shared && !slow)
            {
                return o;
            }

            var next = o.Copy();
            // Caps quality at 1 and msaa at 2 without raising lower values, so quality 3 with 8×
            // msaa becomes 1 with 2×.
            next.quality = Mathf.Min(next.quality, 1);
            next.msaa = Mathf.Min(next.msaa, 2);
            return next;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            // No watcher is created in batch mode or when CollectionDeliveryProbe.Requested is
            // set.
            if (Application.isBatchMode || CollectionDeliveryProbe.Requested)
            {
                return;
            }

            // The object is hidden and survives scene loads, so one watcher keeps running for the
            // whole session.
            var go = new GameObject("Torrinex.GraphicsAdapter") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Watcher>();
        }

        private sealed class Watcher : MonoBehaviour
        {
            /// <summary>
            /// A value below 0 means no measuring window is open.
            /// </summary>
            private double windowStart = -1;
            private Courtyard world;
            /// <summary>
            /// Only frames under StallMs are summed and counted; longer hitches are tallied in
            /// stalls so they do not skew the average.
            /// </summary>
            private double sum;
            private int frames, stalls, slowWindows;
            private double cooldownUntil;

            private void Update()
            {
                var o = DisplayPreferences.Current;
                if (!o.auto || Application.isBatchMode)
                {
                    return;
                }

                double now = Time.realtimeSinceStartupAsDouble;
                // During a cooldown the open window is dropped, so measuring restarts cleanly
                // afterwards.
                if (now < cooldownUntil)
                {
                    windowStart = -1;
                    return;
                }

                if (world == null) world = Object.FindFirstObjectByType<Courtyard>();
                // Frames spent in a menu, unfocused, paused or in the first five seconds after a
                // level load are not measured, and any partial window is discarded.
                if (world == null || world.Menu == null || !Application.isFocused || world.Menu.IsOpen
                    || world.LocalInput == null || world.LocalInput.Paused || Time.timeSinceLevelLoad <= 5f)
                {
                    windowStart = -1;
                    return;
                }

                // The first frame of a window only records the start time. Its delta may cover
                // time spent in one of the excluded states above.
                if (windowStart < 0)
                {
                    windowStart = now;
                    sum = 0;
                    frames = 0;
                    stalls = 0;
                    return;
                }

                double ms = Time.unscaledDeltaTime * 1000f;
                if (ms >= StallMs)
                {
                    stalls++;
                }
                else
                {
                    sum += ms;
                    frames++;
                }

                if (now - windowStart < WindowSeconds)
                {
                    return;
                }

                // If every frame in the window was a stall, the average is 0, which Slow treats as
                // not slow.
                double averageMs = frames > 0 ? sum / frames : 0;
                windowStart = -1;
                double refreshHz = Screen.currentResolution.refreshRateRatio.value;
                if (!Slow(averageMs, o, refreshHz))
                {
                    // Any window that is not slow resets the streak, so the slow windows must be
                    // consecutive.
                    slowWindows = 0;
                    return;
                }

                if (++slowWindows < SlowWindowsToStep)
                {
                    return;
                }

                slowWindows = 0;
                var next = StepDown(o);
                if (next == null)
                {
                    Debug.Log("GraphicsAdapter: rendering at " + averageMs.ToString("0.0") + " ms/frame with the lightest settings already applied.");
                    // Already at the lightest settings, so it only logs and waits two minutes
                    // before measuring again.
                    cooldownUntil = now + 120d;
                    return;
                }

                string from = Describe(o);
                next.autoNote = "Made graphics more efficient (" + Describe(next) + ") — rendering was slow (" + averageMs.ToString("0.0") + " ms/frame), was " + from + ".";
                // The new settings go to DisplayPreferences.Preview and then to Save, with a note
                // describing the old and new settings.
                DisplayPreferences.Preview(next);
                DisplayPreferences.Save();
                Debug.Log("GraphicsAdapter: " + next.autoNote + " | stalls last window: " + stalls);
                GameAnalytics.Event("graphics_auto_adjust", new Dictionary<string, object>
                {
                    ["from"] = from,
                    ["to"] = Describe(next),
                    ["ms"] = System.Math.Round(averageMs, 1),
                    ["stalls"] = stalls,
                    ["gpu"] = SystemInfo.graphicsDeviceName,
                    ["gpu_mb"] = SystemInfo.graphicsMemorySize,
                });
                // A ten-second cooldown lets the new settings take effect before the next window
                // starts.
                cooldownUntil = now + WindowSeconds;
            }
        }
    }
}
