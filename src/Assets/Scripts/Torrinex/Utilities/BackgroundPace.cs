/*
 * Keeps the game paced and the system awake while a caller says a session is active. Keep is meant
 * to be called once per frame; it holds or drops a single macOS activity token through the
 * Objective-C runtime when the need changes. While unfocused it caps rendering and logs the
 * measured frame rate. Two command-line flags switch the native and pacing parts off or start a
 * headless self-test.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Torrinex
{
    public static class BackgroundPace
    {
        const int UnfocusedFrameRate = 60;

        static readonly bool disabled = Array.IndexOf(Environment.GetCommandLineArgs(), "-noBackgroundPace") >= 0;
        public static readonly bool Testing = Array.IndexOf(Environment.GetCommandLineArgs(), "-backgroundPaceSelfTest") >= 0;

        static bool held;
        static bool paced;
        static int savedVsync;
        static int savedTarget;
        static float countFrom = -1f;
        static int countFrames;

        public static void Keep(bool needed)
        {
            // Under the self-test the hold is forced on for every call, so the token and pacing
            // stay active for the whole run.
            needed |= Testing;
            if (needed != held)
            {
                held = needed;
                // Held still tracks the request when disabled, so the native call is never retried
                // each frame.
                if (!disabled) SetDisplayLockHeld(needed);
            }
            var unfocused = needed && !Application.isFocused && !Application.isBatchMode;
            // Settings are saved only on the transition into pacing, so restoring returns the
            // values from before. With pacing disabled nothing is changed or restored.
            if (unfocused && !paced && !disabled)
            {
                paced = true;
                savedVsync = QualitySettings.vSyncCount;
                savedTarget = Application.targetFrameRate;
                // Unity ignores targetFrameRate while vSync is on, so vSync is cleared first.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = UnfocusedFrameRate;
            }
            else if (!unfocused && paced)
            {
                paced = false;
                QualitySettings.vSyncCount = savedVsync;
                Application.targetFrameRate = savedTarget;
            }
            if (!unfocused)
            {
                countFrom = -1f;
                return;
            }
            // The first unfocused call only starts the window. Frames are counted per call, so
            // 1200 calls over 20.0 seconds log 60.0fps.
            if (countFrom < 0f) { countFrom = Time.realtimeSinceStartup; countFrames = 0; return; }
            countFrames++;
            var elapsed = Time.realtimeSinceStartup - countFrom;
            if (elapsed < (Testing ? 3f : 20f)) return;
            Debug.Log($"[BackgroundPace] {countFrames / elapsed:0.0}fps unfocused{(disabled ? " (UNPACED baseline)" : "")}");
            countFrom = Time.realtimeSinceStartup;
            countFrames = 0;
        }

        // --- headless self-test: a bare runner with no other scripts, held for the whole run -----
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartTest()
        {
            if (!Testing) return;
            var go = new GameObject("BackgroundPaceSelfTest");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<TestRunner>();
            // Without this, Update would stop while unfocused and the test could not measure
            // anything.
            Application.runInBackground = true;
        }

        sealed class TestRunner : MonoBehaviour
        {
            void Update() => Keep(false);
        }

        // --- idle: ONE global token -------------------------------------------------------------
        // NSActivityUserInitiatedAllowingIdleSystemSleep | NSActivityLatencyCritical
        const ulong Options = 0xFF_00EF_FFFFUL;
        /// <summary>
        /// The activity object from beginActivity; zero means no token is held.
        /// </summary>
        static IntPtr activity;

        static void SetDisplayLockHeld(bool held)
        {
            // Failures, such as the library being absent off macOS, are logged by type name and
            // swallowed, so Keep keeps working.
            try
            {
                var pm = Send(A("NSProcessInfo"), a("processInfo"));
                // The zero check makes repeated holds no-ops, keeping one global token.
                if (held && activity == IntPtr.Zero)
                {
                    var reason = A(A("NSString"), a("stringWithUTF8String:"), "Game session in progress");
                    activity = A(pm, a("beginActivityWithOptions:reason:"), Options, reason);
                    // Retained so it outlives autorelease; the release after endActivity balances
                    // it.
                    if (activity != IntPtr.Zero) Send(activity, a("retain"));
                }
                else if (!held && activity != IntPtr.Zero)
                {
                    Send(pm, a("endActivity:"), activity);
                    Send(activity, a("release"));
                    activity = IntPtr.Zero;
                }
            }
            catch (Exception e) { Debug.LogWarning("[DisplayLock] NSProcessInfo.beginActivity failed: " + e.GetType().Name); }
        }

        /// <summary>
        /// These bind the Objective-C runtime; the objc_msgSend overloads differ only in the
        /// arguments after receiver and selector.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")] static extern IntPtr A(string p0);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")] static extern IntPtr a(string p0);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr selector);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr A(IntPtr p0, IntPtr p1, [MarshalAs(UnmanagedType.LPStr)] string p2);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr A(IntPtr p0, IntPtr p1, ulong p2, IntPtr p3);
    }
}
