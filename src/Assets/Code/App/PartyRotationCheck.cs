/*
 * Runs a party rotation check driven by command-line options. Run validates the lifecycle check's
 * order and teams before wrapping the core routine in that check's guard; otherwise it uses the
 * commons capacity guard, or runs the core routine bare. Helpers read flag values, write and test
 * marker files in the proof directory, pass waits to PartyMatchCheck, and can save a screenshot
 * per stage named after the player's public name.
 */
namespace Torrinex
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Threading.Tasks;
    using Unity.Services.Multiplayer;
    using UnityEngine;

    internal static partial class PartyRotationCheck
    {
        private static string A(string c)
        {
            var d = Environment.GetCommandLineArgs();
            var e = Array.IndexOf(d, c);
            // Returns the token after the flag, or an empty string if the flag is missing or last;
            // for args [-a, x, -b], -a gives x and -b gives "".
            return e >= 0 && e + 1 < d.Length ? d[e + 1] : "";
        }
        private static string a(string c)
        {
            // With no proof directory the empty first part is ignored, so the marker path is
            // relative to the working directory.
            return Path.Combine(A("-rotationProofDir"), c);
        }
        private static bool B(string c)
        {
            return File.Exists(a(c));
        }
        /// <summary>
        /// The content is only a placeholder, since B tests existence alone.
        /// </summary>
        private static void b(string c) { File.WriteAllText(a(c), "1"); }
        private static IEnumerator A(System.Func<bool> c, float d = 180f)
        {
            return PartyMatchCheck.Wait(c, d);
        }
        private static IEnumerator A(Task c)
        {
            return PartyMatchCheck.Await(c);
        }
        [Serializable]
        private sealed class FinalOutcome
        {
            public int winner = 0;
            public int[] score;
            public string[] accounts;
        }
        private static IEnumerator Capture(string stage, float settle)
        {
            string directory = A("-rotationScreenshotDir");
            // Screenshots are optional; without the flag the coroutine ends at once, skipping the
            // settle wait.
            if (string.IsNullOrEmpty(directory)) yield break;
            yield return new WaitForSecondsRealtime(settle);
            // The realtime wait ignores timeScale, and the end-of-frame wait lets rendering finish
            // before the capture.
            yield return new WaitForEndOfFrame();
            // Capture errors are logged by exception type only and never end the run.
            try
            {
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, stage + "-" + PlayFabAccount.Instance.PublicName + ".png"),
                    shot.EncodeToPNG()); UnityEngine.Object.Destroy(shot);
                Debug.Log("PARTY_ROTATION_CAPTURED " + stage);
            }
            catch (Exception e)
            { Debug.LogWarning("PARTY_ROTATION_CAPTURE " + stage + " failed: " + e.GetType().Name); }
        }
        private static void A(bool c, string d)
        {
            // When either guarded check is requested, a failure throws out of the coroutine
            // instead of reaching NetworkLaunch.Finish.
            if (!c && (CommonsCapacityNetworkCheck.Requested || PartyRotationLifecycleCheck.Requested)) throw new InvalidOperationException(d);
            NetworkLaunch.Finish(c, d);
        }
        public static IEnumerator Run(OnlineRoom room)
        {
            if (PartyRotationLifecycleCheck.Requested)
            {
                // Splitting an empty string yields one empty element, so missing flags still reach
                // Validate.
                var order = A("-partyOrder").Split(',');
                var teams = A("-partyTeams").Split(',');
                if (PartyRotationLifecycleCheck.Validate(order, teams))
                    yield return PartyRotationLifecycleCheck.Guard(RunCore(room), order);
                else { NetworkLaunch.Finish(false, "PARTY_ROTATION_LIFECYCLE failed: invalid order or teams"); yield break; }
                // Returning here keeps the capacity guard from also wrapping a lifecycle run.
                yield break;
            }
            if (CommonsCapacityNetworkCheck.Requested)
            {
                yield return CommonsCapacityNetworkCheck.Guard(RunCore(room));
                yield break;
            }
            yield return RunCore(room);
        }
    }
}
