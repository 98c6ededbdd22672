/*
 * Checks a pinned vertex path and builds its rest pose, optionally laying the unpinned ends out
 * straight while keeping every segment length.
 */
#nullable enable
using System;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Pure validation and rest-pose helpers for a pinned wearable path.  These helpers contain no Animator,
    /// Transform, or Object APIs.
    /// </summary>
    public static class WearableBoneRest
    {
        public static void Validate(Vector3[] path, int[] pins, int anchor)
        {
            if (path == null || path.Length < 2 || path.Length > 64 || path.Any(p => !WearableData.Bounded(p)) ||
                pins == null || pins.Length == 0 || pins.Any(p => p < 0 || p >= path.Length) ||
                pins.Distinct().Count() != pins.Length ||
                anchor < 0 || anchor >= path.Length || !pins.Contains(anchor))
                throw new InvalidOperationException(
                    "A wearable rest path needs 2-64 bounded vertices, unique pins, and a pinned anchor.");
            for (int i = 1; i < path.Length; i++)
                if (Vector3.Distance(path[i], path[i - 1]) <= 0.005f)
                    throw new InvalidOperationException("A wearable rest path cannot contain repeated vertices.");
            // Walking from each pin toward the anchor must meet only pinned indices, so the pins
            // form one contiguous run that contains the anchor. With anchor 2, pins {1,2,3} pass
            // and {0,2} fail at index 1.
            foreach (int pin in pins)
            {
                int step = pin;
                while (step != anchor)
                {
                    if (!pins.Contains(step)) throw new InvalidOperationException(
                        "A draping wearable bone needs a contiguous chain from every pinned end to its anchor.");
                    step += step < anchor ? 1 : -1;
                }
            }
        }

        public static Vector3[] Create(Vector3[] path, int[] pins, int anchor, bool freelyDraping)
        {
            Validate(path, pins, anchor);
            Vector3[] rest = (Vector3[])path.Clone();
            if (!freelyDraping) return rest;
            // Lay the two open ends out straight without changing any segment length.  Only the free side
            // beyond a pin is rebuilt.
            foreach (int direction in new[] { -1, 1 })
            {
                // Because the pins are contiguous, the smallest and largest pin bound the pinned
                // run, and only indices beyond them move.
                int pin = direction < 0 ? pins.Min() : pins.Max();
                int end = direction < 0 ? 0 : path.Length - 1;
                if (pin == end) continue;
                Vector3 tangent = path[end] - path[pin];
                // Validation keeps consecutive vertices more than 5 mm apart, so this fallback
                // segment is never zero and Normalize has a direction.
                if (tangent.sqrMagnitude < 2.5e-5f) // 5 mm
                    tangent = path[pin + direction] - path[pin];
                tangent.Normalize();
                // Each free vertex is placed from the previously rebuilt one, along the tangent,
                // at its original segment length.
                for (int i = pin + direction; i >= 0 && i < path.Length; i += direction)
                    rest[i] = rest[i - direction] + tangent * Vector3.Distance(path[i], path[i - direction]);
            }
            return rest;
        }
    }
}
