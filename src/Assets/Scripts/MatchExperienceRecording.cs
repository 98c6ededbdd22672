using UnityEngine;

namespace Torrinex {
public static class MatchExperienceRecording {
    // Live while a capture happened within the last five seconds.
    public static bool Live => Time.unscaledTime - lastCapture < 5f;

    public static void Captured() {
        lastCapture = Time.unscaledTime;
    }

    /// <summary>
    /// Starts far in the past, so Live is false until the first capture.
    /// </summary>
    static float lastCapture = -100f;
}
}
