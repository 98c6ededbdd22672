/*
 * Runs one of four scripted review captures in a player build, chosen by command-line switch, and
 * reports the outcome through files in an output directory and the process exit code. A static
 * boot hook creates a persistent host, and its Start coroutine signs in, loads configuration, and
 * then branches to a shop probe, a four-wizard Duel wardrobe review, a boost comfort review, or a
 * default Forest frame-time capture. The boost and default paths feed synthetic input from their
 * own coroutines; the wardrobe path leaves input to Update through the shared wardrobe fields.
 * Each path writes JSON, PNG, PASS or FAIL files and quits with 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Torrinex
{
    // Repeatable Forest performance and boost-comfort capture. Normally inert.
    // Only a review switch followed by an output directory starts a deliberately
    // small, finite runtime scene.
    public sealed class ForestPerformanceReview : MonoBehaviour
    {
        /// <summary>
        /// Set by ReviewWardrobe around each cost measurement and cleared by WardrobeFail; while it
        /// is true, Update feeds the scripted input every frame.
        /// </summary>
        private bool wardrobeDriving;
        /// <summary>
        /// Realtime start of the current wardrobe variant's input script; Update measures its
        /// timeline from this value.
        /// </summary>
        private float wardrobeBegan;
        /// <summary>
        /// Progress of the two scripted jumps: 0 before the first, 1 after it, 2 after the second,
        /// so each jump fires on exactly one frame.
        /// </summary>
        private int wardrobeJump;
        /// <summary>
        /// Stays null until the Duel with four seats is confirmed, which keeps Update idle during
        /// launch.
        /// </summary>
        private Courtyard wardrobeWorld;

        /// <summary>
        /// Warm-up and scoring run for the boost effect. Bots are disabled so only the local wizard
        /// moves. Shake is set to 2 and lighting is fixed at golden hour so both treatments see the
        /// same scene.
        /// </summary>
        private System.Collections.IEnumerator ReviewBoost(Courtyard world)
        {
            WizardMotor pilot = world.LocalWizard;
            OrbitCamera cam = pilot.view;
            WizardInput input = pilot.input;
            foreach (var bot in FindObjectsByType<WizardBot>(FindObjectsInactive.Include,
                         FindObjectsSortMode.None))
                bot.enabled = false;
            input.binding = InputBinding.Synthetic;
            input.Capture(true);
            cam.Settings.shake = 2;
            world.SetTimeOfDay(TimeOfDay.GoldenHour);

            // Explicit Reduce Motion first, then default comfort.
            var treatments = new[] { true, false };
            // Each treatment writes its own JSON, and the first failing treatment ends the run
            // before the next one starts.
            for (int t = 0; t < treatments.Length; t++)
            {
                bool reduced = treatments[t];
                cam.Settings.reducedMotion = reduced;
                var samples = new List<float>(2500);
                var result = new BoostResult
                {
                    version = Application.version,
                    gpu = SystemInfo.graphicsDeviceName,
                    treatment = reduced ? "boost-reduced-motion" : "boost-default",
                    width = Screen.width,
                    height = Screen.height
                };
                // Three repeats of a four-second script; repeat 0 only warms up and is not
                // sampled, so a passing treatment is scored on roughly 8 seconds of frames.
                for (int repeat = 0; repeat < 3; repeat++)
                {
                    // Every repeat starts from the same spot with the camera facing the same way,
                    // concentration restored and neutral input, followed by 0.3 s of settling.
                    pilot.ResetTo(TrialChamber.Origin + new Vector3(-5f, 0.18f, -42f));
                    cam.Face(0f);
                    world.Ember.RestoreConcentration();
                    input.Feed(Vector2.zero, Vector2.zero, 0, 0, false, false, false, false,
                        0f, false, false, null);
                    yield return new WaitForSecondsRealtime(0.3f);

                    float began = Time.realtimeSinceStartup;
                    bool sawJump = false, sawFly = false, sawStop = false;
                    // Script timeline: forward stick until 1.2 s, a jump on the first frame past
                    // 0.9 s, a second jump on the first later frame past 1.15 s, the eighth flag
                    // held from 0.3 s to 2.8 s, and the fourth argument set to 1 after 3 s.
                    while (Time.realtimeSinceStartup - began < 4.0f)
                    {
                        float t1 = Time.realtimeSinceStartup - began;
                        bool jump = false;
                        // The else-if keeps the two jumps on separate frames. If the first frame
                        // past 0.9 s is already past 1.15 s, the second jump fires on the next
                        // frame.
                        if (t1 > 0.90f && !sawJump) { sawJump = true; jump = true; }
                        else if (t1 > 1.15f && !sawFly) { sawFly = true; jump = true; }
                        input.Feed(t1 < 1.2f ? Vector2.up : Vector2.zero, Vector2.zero, 0,
                            t1 > 3f ? 1 : 0, jump, jump, false, t1 > 0.3f && t1 < 2.8f,
                            0f, false, false, null);
                        // Sampling after end of frame means unscaledDeltaTime and the camera's
                        // speed-effect values describe the frame that has just rendered.
                        yield return new WaitForEndOfFrame();
                        if (repeat > 0)
                        {
                            samples.Add(Time.unscaledDeltaTime * 1000f);
                            if (pilot.Sprinting || (pilot.FreestyleFlight && pilot.Floating))
                                result.boostFrames++;
                            // Counts only the frames in which the camera reports that it applied
                            // the speed effect during this frame.
                            if (cam.SpeedEffectFrame == Time.frameCount)
                                result.renderedFrames++;
                            result.maxAddedFov = Mathf.Max(result.maxAddedFov, cam.SpeedFieldOfView);
                            result.maxBlur = Mathf.Max(result.maxBlur, cam.SpeedBlurAmount);
                        }
                        // Capture one representative mid-sprint frame per treatment.
                        if (repeat == 2 && t1 > 2f && !sawStop)
                        {
                            sawStop = true;
                            var shot = ScreenCapture.CaptureScreenshotAsTexture();
                            File.WriteAllBytes(Path.Combine(Output, result.treatment + ".png"),
                                shot.EncodeToPNG());
                            UnityEngine.Object.Destroy(shot);
                        }
                    }
                }
                input.Feed(Vector2.zero, Vector2.zero, 0, 0, false, false, false, false,
                    0f, false, false, null);
                // Percentile sorts samples in place, so both percentiles read the same sorted
                // list.
                result.frames = samples.Count;
                result.medianFrameMs = Percentile(samples, 0.5f);
                result.p90FrameMs = Percentile(samples, 0.9f);
                // The JSON is written before the acceptance check, so a failing treatment still
                // leaves its numbers on disk.
                File.WriteAllText(Path.Combine(Output, result.treatment + ".json"),
                    JsonUtility.ToJson(result, true));
                // With Reduce Motion on, the effect must stay fully off: no added FOV, no blur,
                // and no rendered effect frames. By default, peak added FOV must be above 7 and at
                // most 15.51, blur above 0.03, and more than 100 frames must render the effect.
                bool valid = reduced
                    ? result.maxAddedFov == 0f && result.maxBlur == 0f && result.renderedFrames == 0
                    : result.maxAddedFov > 7f && result.maxAddedFov <= 15.51f
                        && result.maxBlur > 0.03f && result.renderedFrames > 100;
                // Shared gates for both treatments: at least 100 sampled frames, at least 60
                // frames spent sprinting or in floating freestyle flight, and a 90th-percentile
                // frame time of at most 33.4 ms.
                if (result.frames < 100 || result.boostFrames < 60 ||
                    result.p90FrameMs > 33.4f || !valid)
                {
                    Debug.LogError("Forest boost acceptance failed: "
                        + JsonUtility.ToJson(result));
                    Application.Quit(1);
                    yield break;
                }
            }
            Debug.Log("Forest boost review passed.");
            // PASS is written only after both treatments have cleared every gate.
            File.WriteAllText(Path.Combine(Output, "PASS"), "PASS\n");
            Application.Quit(0);
        }

        /// <summary>
        /// Serializable so that JsonUtility writes its public fields as the boost report's keys.
        /// </summary>
        [Serializable]
        private sealed class BoostResult
        {
            public string version;
            public string gpu;
            public string treatment;
            public int width, height, frames, boostFrames, renderedFrames;
            public float medianFrameMs, p90FrameMs, maxAddedFov, maxBlur;
        }

        /// <summary>
        /// Serializable so that JsonUtility writes one default-capture report per time of day. The
        /// time field holds the TimeOfDay name, and medianGpuMs is -1 when no GPU timings were
        /// captured.
        /// </summary>
        [Serializable]
        private sealed class Result
        {
            public string version;
            public string gpu;
            public string cpu;
            public string time;
            public int width, height, frames, msaa;
            public float renderScale, medianFrameMs, p90FrameMs, medianGpuMs;
        }

        /// <summary>
        /// Plays the wardrobe review's input script while a cost measurement runs. It follows the
        /// boost timeline up to 1.2 s, but the eighth flag is held until 8 s and the fourth
        /// argument switches to 1 after 8 s.
        /// </summary>
        private void Update()
        {
            if (!wardrobeDriving || wardrobeWorld == null) return;
            WizardMotor pilot = wardrobeWorld.LocalWizard;
            float t = Time.realtimeSinceStartup - wardrobeBegan;
            // Short inputs replay the human grounded/Hop and airborne Hop/Hover paths.
            bool jump = false;
            if (wardrobeJump == 0 && t > 0.9f)
            {
                wardrobeJump = 1; jump = true;
            }
            else if (wardrobeJump == 1 && t > 1.15f)
            {
                wardrobeJump = 2; jump = true;
            }
            pilot.input.Feed(t < 1.2f ? Vector2.up : Vector2.zero, Vector2.zero, 0,
                t > 8f ? 1 : 0, jump, jump, false, t > 0.3f && t < 8f, 0f, false, false, null);
        }

        /// <summary>
        /// Launches a real Duel with two players per team and a bot as the second player, then
        /// checks three outfit variants in turn. For each variant it checks that equipping leaves
        /// profiles untouched, measures wearable cost, and verifies that tuning, body shapes and
        /// rig state are preserved.
        /// </summary>
        private System.Collections.IEnumerator ReviewWardrobe(Courtyard world)
        {
            GameSession.LocalTeamSize = 2;
            GameSession.SessionField = ArenaField.Forest;
            GameSession.Launch(world, TrialChamber.DuelIndex, Ruleset.SchemeOf(world.tuning),
                SecondPlayerMode.Bot);
            float ready = Time.realtimeSinceStartup + 30f;
            // Polls for up to 30 s, querying the Courtyard afresh each frame, until it reports
            // four seats with the Duel active.
            while (Time.realtimeSinceStartup < ready)
            {
                yield return null;
                world = FindFirstObjectByType<Courtyard>();
                if (world != null && world.Seats == 4 && world.Trials.Duel) break;
            }
            if (world == null || world.Seats != 4 || !world.Trials.Duel)
            {
                WardrobeFail("Wardrobe review could not start the real 4-wizard Duel.");
                yield break;
            }
            wardrobeWorld = world;
            world.Menu.Close();
            world.Trials.RestartDuelMatch();
            // Collects each wizard's appearance once; later equip, body and rig checks index these
            // by seat 0 to 3.
            var wears = world.Wizards.Select(w => w.appearance).ToArray();
            var bodies = new[] { "wizard", "dragon", "bird", "mouse" };
            var catalogue = OddmentStore.Current;
            // JSON snapshot of the tuning, compared after each measurement to prove the review
            // left it unchanged.
            string initialCatalogue = JsonUtility.ToJson(world.tuning);
            var controllers = world.Wizards.Select(
                w => w.GetComponent<CharacterController>()).ToArray();
            // With StakesBody on, the tuning's body size is used; otherwise the size is 0.3 radius
            // by 1.7 height. Height never drops below two radii plus 0.05, so a 1.0 radius would
            // lift a 1.7 height to 2.05.
            float bodyRadius = world.tuning.StakesBody ? world.tuning.stakesBodyRadius : 0.3f;
            float bodyHeight = Mathf.Max(
                world.tuning.StakesBody ? world.tuning.stakesBodyHeight : 1.7f,
                bodyRadius * 2f + 0.05f);
            // Assert the Courtyard's per-frame correction, not only the setup event.
            float readyUntil = Time.realtimeSinceStartup + 5f;
            // Waits up to 5 s until every CharacterController matches the expected size, comparing
            // approximately.
            while (!controllers.All(c =>
                       Mathf.Approximately(c.height, bodyHeight) &&
                       Mathf.Approximately(c.radius, bodyRadius)) &&
                   Time.realtimeSinceStartup < readyUntil)
                yield return null;
            if (!controllers.All(c =>
                    Mathf.Approximately(c.height, bodyHeight) &&
                    Mathf.Approximately(c.radius, bodyRadius)))
            {
                WardrobeFail("Stakes did not apply its per-frame reduced body contract.");
                yield break;
            }
            // Recorded once here; after each variant, every controller must still match these
            // height and radius pairs.
            var bodyProfiles = controllers.Select(
                c => new Vector2(c.height, c.radius)).ToArray();
            world.LocalInput.binding = InputBinding.Synthetic;
            world.LocalInput.Capture(true);
            var variants = new[] { 0, 1, 2 };
            // Variant 0 is the mixed set, written to the "mixed" subdirectory. Variant 1 is
            // adjacent and variant 2 is team, each with its own cape, base item and per-seat body
            // list.
            for (int i = 0; i < variants.Length; i++)
            {
                int variant = variants[i];
                bool team = variant == 2;
                bool adjacent = variant == 1;
                Environment.SetEnvironmentVariable("TORRINEX_FIXTURE_PROBE", "");
                var cape = catalogue.Find(team ? "dragon_hide_mantle"
                    : adjacent ? "mouse_wear_drape" : "dragon_wear_sailcloth");
                var bases = new[] { catalogue.Find(team ? "mouse_wear_drape"
                    : adjacent ? "bird_wear_feathers" : "mouse_wear_drape") };
                bodies = team
                    ? System.Linq.Enumerable.Repeat("wizard", 4).ToArray()
                    : new[] { "wizard", "dragon", adjacent ? "bird" : "mouse",
                        "mouse" };
                if (cape == null || bases.Any(c => c == null))
                {
                    WardrobeFail("Required production wardrobe fixtures are missing.");
                    yield break;
                }
                // The profile JSON is compared across the four equips to show that no equip
                // changed shared inventory data.
                string profileBefore = JsonUtility.ToJson(catalogue.Profile);
                for (int seat = 0; seat < 4; seat++)
                {
                    // Each seat's look is built from the catalogue items whose id matches that
                    // seat's body, followed by the base items and then the cape.
                    wears[seat].Wardrobe.SetLook(catalogue.Items.Where(
                        c => c.id == bodies[seat]).Concat(bases).Append(cape), false);
                    wears[seat].Wardrobe.RefreshPresentation();
                }
                if (profileBefore != JsonUtility.ToJson(catalogue.Profile))
                {
                    WardrobeFail("Wardrobe equip mutated another owner's inventory/profile.");
                    yield break;
                }
                // Two realtime seconds let the new looks settle before the rig-mode check and the
                // measurement.
                yield return new WaitForSecondsRealtime(2f);
                if (WearableRig.PrototypeEnabled)
                {
                    WardrobeFail("Wardrobe review must run with the prototype wearable rig disabled.");
                    yield break;
                }
                string wardrobeOut = Path.Combine(Output,
                    team ? "team" : adjacent ? "adjacent" : "mixed");
                Directory.CreateDirectory(wardrobeOut);
                wardrobeBegan = Time.realtimeSinceStartup;
                wardrobeJump = 0;
                wardrobeDriving = true;
                // The orbit camera component is disabled so it cannot move the camera. The camera
                // then gets a fixed high view, 60 up and 90 back, aimed at the arena centre, so
                // all variants are framed the same way.
                var shotCamera = ((MonoBehaviour)world.LocalWizard.view).GetComponent<Camera>();
                ((MonoBehaviour)world.LocalWizard.view).enabled = false;
                shotCamera.transform.position = TrialChamber.Origin + new Vector3(0f, 60f, -90f);
                shotCamera.transform.LookAt(TrialChamber.Origin + new Vector3(0f, 4f, 0f));
                shotCamera.fieldOfView = 75f;
                // Nested coroutine: the review resumes only after the measurement finishes. The
                // body list is cloned so the probe receives its own array.
                yield return WearableCostProbe.Measure(cape, bases, catalogue.Items.ToArray(),
                    world.cloth[0], shotCamera, wardrobeOut, true, wears, 2400,
                    (string[])bodies.Clone());
                // Driving stops and neutral input is fed so that the checks and screenshot run
                // without scripted movement.
                wardrobeDriving = false;
                world.LocalInput.Feed(Vector2.zero, Vector2.zero, 0, 0, false, false, false, false,
                    0f, false, false, null);
                bool tuningKept = initialCatalogue == JsonUtility.ToJson(world.tuning);
                bool bodiesKept = true;
                for (int p = 0; p < 4; p++)
                {
                    // Unity's Vector2 equality tolerates tiny float differences. Each seat must
                    // keep its recorded body size, and its presentation must contain no Collider
                    // or Rigidbody.
                    bodiesKept &= bodyProfiles[p] ==
                        new Vector2(controllers[p].height, controllers[p].radius)
                        && wears[p].Wardrobe.Presentation.GetComponentsInChildren<Collider>().Length == 0
                        && wears[p].Wardrobe.Presentation.GetComponentsInChildren<Rigidbody>().Length == 0;
                }
                var rigs = wears.SelectMany(a => a.GetComponentsInChildren<WearableRig>()).ToArray();
                // Team variants need at least 8 rigs and other variants at least 4, and every rig
                // must report Ready without Failed.
                bool rigsReady = rigs.Length >= (team ? 8 : 4) && rigs.All(r => r.Ready && !r.Failed);
                bool withinBudget = WearableCostProbe.WithinBudget(wardrobeOut, cape.id, 1.5, 2d);
                if (!tuningKept || !bodiesKept || !rigsReady || !withinBudget)
                {
                    WardrobeFail(string.Format(
                        "Wardrobe review failed for {0}: tuning={1} bodies={2} rigs={3} budget={4} rigCount={5}",
                        cape.id, tuningKept, bodiesKept, rigsReady, withinBudget, rigs.Length));
                    yield break;
                }
                // The screenshot is taken after end of frame so it captures a fully rendered
                // frame. Each passing variant also writes its own PASS file.
                yield return new WaitForEndOfFrame();
                var capture = ScreenCapture.CaptureScreenshotAsTexture();
                string wearingOut = Path.Combine(wardrobeOut, "wearing.png");
                File.WriteAllBytes(wearingOut, capture.EncodeToPNG());
                UnityEngine.Object.Destroy(capture);
                File.WriteAllText(Path.Combine(wardrobeOut, "PASS"), "PASS\n");
            }
            // The top-level PASS is reached only if all three variants have written their own
            // PASS.
            File.WriteAllText(Path.Combine(Output, "PASS"), "PASS\n");
            Debug.Log("Forest wardrobe review passed.");
            Application.Quit(0);
        }

        /// <summary>
        /// Common failure exit for the wardrobe review. Stopping the drive first keeps Update from
        /// feeding input during shutdown, and the FAIL file holds the reason text. Callers still
        /// yield break afterwards.
        /// </summary>
        private void WardrobeFail(string reason)
        {
            wardrobeDriving = false;
            File.WriteAllText(Path.Combine(Output, "FAIL"), reason);
            Debug.LogError("Forest wardrobe review failed: " + reason);
            Application.Quit(1);
        }

        /// <summary>
        /// Each review switch counts only as an exact, whole command-line argument, wherever it
        /// appears.
        /// </summary>
        private static bool ShopReview =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-torrinexForestShopCamera") >= 0;

        private static bool WardrobeReview =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-torrinexForestWardrobeCamera") >= 0;

        private static bool BoostReview =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-torrinexBoostReview") >= 0;

        /// <summary>
        /// Returns the argument that follows the active switch. Switch precedence is shop, then
        /// wardrobe, then boost, and otherwise the plain performance switch. For example,
        /// "-torrinexBoostReview out/boost" gives "out/boost". The result is null when the switch
        /// is missing or is the last argument.
        /// </summary>
        private static string Output
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(args, ShopReview ? "-torrinexForestShopCamera" :
                    WardrobeReview ? "-torrinexForestWardrobeCamera" : BoostReview ? "-torrinexBoostReview" : "-torrinexForestPerf");
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            }
        }

        /// <summary>
        /// Runs after the first scene loads. Nothing is created in the editor, without an output
        /// directory, under -nographics, or when a review host already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Application.isEditor || Output == null ||
                Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0 ||
                FindFirstObjectByType<ForestPerformanceReview>() != null) return;
            var host = new GameObject("Forest Performance Review");
            // The host survives scene loads so that Start and Update keep running while the game
            // changes scenes.
            DontDestroyOnLoad(host);
            host.AddComponent<ForestPerformanceReview>();
        }

        /// <summary>
        /// Shared setup for every review, followed by the default Forest capture when no other
        /// switch is chosen.
        /// </summary>
        private IEnumerator Start()
        {
            Directory.CreateDirectory(Output);
            Application.runInBackground = true;
            // A fixed windowed 1080p resolution with vsync off and an uncapped frame rate makes
            // frame times reflect rendering cost rather than display refresh.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // MenuBoot awaits PlayFab. Let its production path finish first.
            yield return new WaitForSecondsRealtime(2f);
            var pending = NetworkLaunch.SignInTestAccount();
            float timeout = Time.realtimeSinceStartup + 35f;
            // Waits up to 35 s for sign-in. A task that did not finish, faulted, was cancelled,
            // returned false, or still leaves an account required ends the run with code 1.
            while (!pending.IsCompleted && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (!pending.IsCompleted || pending.IsFaulted || pending.IsCanceled ||
                !pending.Result || GameMenu.AccountRequired)
            {
                Debug.LogError("Forest performance could not sign in the test account.");
                Application.Quit(1);
                yield break;
            }

            var world = FindFirstObjectByType<Courtyard>();
            world.Menu.Boot();
            float ready = Time.realtimeSinceStartup + 45f;
            // Waits up to 45 s for shared configuration before starting any scene work.
            while (GameMenu.ConfigurationLoading && Time.realtimeSinceStartup < ready)
                yield return null;
            if (GameMenu.ConfigurationLoading)
            {
                Debug.LogError("Forest performance could not load shared configuration.");
                Application.Quit(1);
                yield break;
            }
            yield return null;
            yield return null;
            // After two frames the Courtyard is looked up again and the menu is booted a second
            // time, so later code works with the current instance.
            world = FindFirstObjectByType<Courtyard>();
            world.Menu.Boot();
            yield return null;

            // Production shop-readiness fixture.
            if (ShopReview)
            {
                // C# forbids yield return inside a try block that has a catch. The probe's
                // enumerators are therefore stepped by hand: nested enumerators are pushed onto
                // the stack, other yielded values are passed on to Unity, and an exception at any
                // depth is caught and ends the run with code 1.
                var steps = new Stack<System.Collections.IEnumerator>();
                steps.Push(ShopPerformanceProbe.Run(world, Output));
                while (steps.Count > 0)
                {
                    object yielded;
                    try
                    {
                        if (!steps.Peek().MoveNext()) { steps.Pop(); continue; }
                        yielded = steps.Peek().Current;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Forest wardrobe review failed at human punch: " + e);
                        Application.Quit(1);
                        yield break;
                    }
                    var step = yielded as IEnumerator;
                    if (step != null) steps.Push(step);
                    else yield return yielded;
                }
                Application.Quit(0);
                yield break;
            }

            // Production 4-wizard Duel wardrobe review.
            if (WardrobeReview)
            {
                yield return ReviewWardrobe(world);
                yield break;
            }

            // Default and boost paths both run in Forest free play. After a one-second wait, the
            // field, free-play flag, a Forest Tree object and the closed menu are all verified.
            GameSession.SessionField = ArenaField.Forest;
            world.Menu.MarkSession();
            world.Trials.Choose(TrialChamber.ArenaFreePlayIndex, true);
            world.Menu.Close();
            // Let Reset + scene roster + CharacterController teleport settle
            // before measuring the gameplay hot loop, not the loading impact.
            yield return new WaitForSecondsRealtime(1f);
            if (world.Trials.Field != ArenaField.Forest || !world.Trials.FreePlay ||
                GameObject.Find("Forest Tree") == null || world.Menu.IsOpen)
            {
                Debug.LogError("Forest trial did not become ready: field="
                    + world.Trials.Field + " free=" + world.Trials.FreePlay
                    + " tree=" + (GameObject.Find("Forest Tree") != null)
                    + " menu=" + world.Menu.IsOpen);
                Application.Quit(1);
                yield break;
            }

            if (BoostReview)
            {
                yield return ReviewBoost(world);
                yield break;
            }
            // The default capture drives a scripted camera instead of the wizard. The orbit camera
            // is disabled and the pilot is parked at a fixed spot.
            var pilot = world.LocalWizard;
            pilot.input.binding = InputBinding.Synthetic;
            pilot.input.Capture(true);
            ((MonoBehaviour)pilot.view).enabled = false;
            pilot.ResetTo(TrialChamber.Origin + new Vector3(0f, 0.18f, -16f));

            var cam = ((MonoBehaviour)pilot.view).GetComponent<Camera>();
            var urp = (UniversalRenderPipelineAsset)QualitySettings.renderPipeline;
            var framing = new FrameTiming[1];
            var errors = new List<float>(6000);
            var gpu = new List<float>(6000);
            var times = new[] { TimeOfDay.GoldenHour, TimeOfDay.Night };
            // Two 12-second passes, golden hour then night. Lists are cleared per pass and sampled
            // only after the first 2 s.
            for (int ti = 0; ti < times.Length; ti++)
            {
                TimeOfDay t = times[ti];
                world.SetTimeOfDay(t);
                errors.Clear();
                gpu.Clear();
                float began = Time.realtimeSinceStartup;
                bool lampPlaced = false;
                while (Time.realtimeSinceStartup - began < 12f)
                {
                    // Aborts with code 1 if sign-in or the Forest field is lost mid-pass. The menu
                    // is closed and input recaptured on every frame.
                    if (GameMenu.AccountRequired || world.Trials.Field != ArenaField.Forest)
                    {
                        Debug.LogError("Forest trial lost its trusted field during measurement.");
                        Application.Quit(1);
                        yield break;
                    }
                    world.Menu.Close();
                    pilot.input.Capture(true);
                    float t1 = Time.realtimeSinceStartup - began;
                    // The camera sways sideways by ±4 at 0.45 rad/s while advancing 1.1 units per
                    // second: z goes from -12 at the start to 1.2 at 12 s.
                    cam.transform.position = TrialChamber.Origin
                        + new Vector3(-8f + Mathf.Sin(t1 * 0.45f) * 4f, 7f, -12f + t1 * 1.1f);
                    cam.transform.LookAt(TrialChamber.Origin + new Vector3(4f, 15f, 40f));
                    // Once per pass, after 6 s, the Ember is moved 5 units out from goal 0 along
                    // its normal, with -normal×18 as the second Teleport argument.
                    if (t1 > 6f && !lampPlaced)
                    {
                        lampPlaced = true;
                        var goal = world.Trials.DuelGoal(0);
                        var normal = world.Trials.DuelGoalNormal(0);
                        world.Ember.Teleport(goal + normal * 5f, -normal * 18f);
                    }
                    yield return new WaitForEndOfFrame();
                    // Frame timings are captured after end of frame. A GPU sample is kept only
                    // when a timing is returned with a positive GPU time, so an unsupported
                    // platform yields an empty list.
                    FrameTimingManager.CaptureFrameTimings();
                    if (t1 > 2f)
                    {
                        errors.Add(Time.unscaledDeltaTime * 1000f);
                        if (FrameTimingManager.GetLatestTimings(1, framing) > 0 &&
                            framing[0].gpuFrameTime > 0)
                            gpu.Add((float)framing[0].gpuFrameTime);
                    }
                }
                var result = new Result
                {
                    version = Application.version,
                    gpu = SystemInfo.graphicsDeviceName,
                    cpu = SystemInfo.processorType,
                    time = t.ToString(),
                    width = Screen.width,
                    height = Screen.height,
                    frames = errors.Count,
                    msaa = urp.msaaSampleCount,
                    renderScale = urp.renderScale,
                    medianFrameMs = Percentile(errors, 0.5f),
                    p90FrameMs = Percentile(errors, 0.9f),
                    medianGpuMs = Percentile(gpu, 0.5f)
                };
                // JSON and screenshot are written per time of day before the acceptance check, so
                // a failing pass still leaves its output.
                File.WriteAllText(Path.Combine(Output, t + ".json"),
                    JsonUtility.ToJson(result, true));
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(Output, t + ".png"), shot.EncodeToPNG());
                UnityEngine.Object.Destroy(shot);
                // Each pass needs at least 100 samples and a 90th-percentile frame time of at most
                // 33.4 ms.
                if (result.frames < 100 || result.p90FrameMs > 33.4f)
                {
                    Debug.LogError("Forest performance acceptance failed: "
                        + JsonUtility.ToJson(result));
                    Application.Quit(1);
                    yield break;
                }
            }
            Debug.Log("Forest performance review passed.");
            File.WriteAllText(Path.Combine(Output, "PASS"), "PASS\n");
            Application.Quit(0);
        }

        /// <summary>
        /// Sorts the list in place and picks the index floor(count × fraction), capped at the last
        /// index. With 10 values, 0.5 picks index 5 (the upper median) and 0.9 picks index 9. With
        /// one value, both return it. An empty list returns -1.
        /// </summary>
        private static float Percentile(List<float> values, float fraction)
        {
            if (values.Count == 0) return -1f;
            values.Sort();
            return values[Mathf.Min(values.Count - 1, (int)(values.Count * fraction))];
        }

    }
}
