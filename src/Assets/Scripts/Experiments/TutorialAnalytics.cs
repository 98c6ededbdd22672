using System;
using System.Collections.Generic;

namespace Torrinex
    {
    // Usability events for cold players. One session is a run: it starts when the player enters
    // the tutorial, and ends when the pass is earned or the player leaves.
    public static class TutorialAnalytics
        {
        /// <summary>
        /// Sent with every event, so downstream readers can tell event layouts apart.
        /// </summary>
        public const int Schema = 5;
        public const int Steps = 13;

        // The optional training-target run is a thirteenth step, not a fourth act. It is not part
        // of the exam, and every existing StepIndex is untouched.
        public const int PointStep = 13;
        /// <summary>
        /// Invoked before the GameAnalytics send. Its exceptions are swallowed in Send.
        /// </summary>
        public static System.Action<string, System.Collections.Generic.Dictionary<string, object>> Observer;

        // How the player arrived, supplied by the caller; back to "direct" whenever a run ends.
        public static string Entry = "direct";
        public static string Track = "unknown";

        /// <summary>
        /// Null means no session is open. Every run gets a fresh GUID.
        /// </summary>
        static string run;

        // 1-13, read against Steps = 13.
        public static readonly string[] StepIds =
            {
            "welcome", "prep", "announce",
            "cpu_first", "cpu_readback", "cpu_adjust", "cpu_restore", "cpu_completed",
            "human_guide", "human_first", "human_readback", "human_completed", "supersede"
            };
        /// <summary>
        /// For example, act 1 situation 0 gives 1, act 2 situation 0 gives 5, act 3 situation 2
        /// gives 11, and any other act gives 13. Situations are not bounded here, and an index past
        /// StepIds sends an empty step id.
        /// </summary>
        public static int StepIndex(int act, int situation) => act switch
            {
            1 => situation + 1,
            2 => situation + 5,
            3 => situation + 9,
            _ => PointStep
            };

        public static bool InRun => run != null;

        static double Now => UnityEngine.Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Clamped at zero and rounded to a tenth: 12.37 s is sent as 12.4.
        /// </summary>
        static double Elapsed(double since) => System.Math.Round(System.Math.Max(0, Now - since), 1);
        static void Send(string name, Dictionary<string, object> extra = null)
            {
            var p = new Dictionary<string, object>
                {
                {"schema", Schema}, {"tutorial_run_id", run ?? ""}, {"tutorial_entry", Entry},
                {"tutorial_track", Track}, {"tutorial_required", TutorialGate.Required},
                {"tutorial_step", step}, {"tutorial_step_id", step >= 1 && step <= StepIds.Length ? StepIds[step - 1] : ""},
                {"tutorial_pass", pass},
                {"tutorial_pass_path", pass switch { 1 => "first", 2 => "corrective", 3 => "supersede", _ => "" }},
                {"tutorial_run_seconds", run != null ? Elapsed(runAt) : 0},
                {"tutorial_step_seconds", step > 0 ? Elapsed(stepAt) : 0}, {"tutorial_pass_seconds", pass > 0 ? Elapsed(passAt) : 0},
                {"tutorial_step_misses", missesInStep}, {"tutorial_pass_misses", missesInPass},
                {"tutorial_step_passes", passesInStep}, {"tutorial_steps_completed", stepsCompleted}
                };
            // Extras override the base keys. tutorial_start relies on this to report its entering
            // step while step is still 0.
            if (extra != null) foreach (var kv in extra) p[kv.Key] = kv.Value;
            // A failing observer never stops the GameAnalytics send.
            try { Observer?.Invoke(name, p); }
            catch (Exception) { }
            GameAnalytics.Event(name, p);
            }

        public static void WelcomeShown()
            {
            // Sent once per application session. Reset clears the flag, and RunStarted does not.
            if (welcomeSent) return; welcomeSent = true;
            Send("tutorial_card", null);
            }

        public static void RunStarted(int act, int situation)
            {
            // Starting over closes the open run with exit "restart", so every start is paired with
            // an exit or a completion.
            if (run != null) RunLeft("restart");
            run = Guid.NewGuid().ToString(); runAt = Now; step = pass = 0; stepsCompleted = 0; pointStarted = false;
            Send("tutorial_start", new Dictionary<string, object>{{"tutorial_step", StepIndex(act, situation)}});
            }

        public static void StepEntered(int act, int situation)
            {
            // Re-entering the current step is a no-op, so its timer and counters are not reset.
            if (run == null) return; var next = StepIndex(act, situation); if (next == step) return;
            step = next; stepAt = Now; pass = 0; missesInStep = missesInPass = passesInStep = 0;
            Send("tutorial_step_start", null);
            }

        public static void PassStarted(int number, string reason)
            {
            // A pass only exists inside a step. passesInStep counts pass starts, not completions.
            if (run == null || step == 0) return; pass = number; passAt = Now; missesInPass = 0; passesInStep++;
            Send("tutorial_pass_start", new Dictionary<string, object>{{"restart_reason", reason}});
            }

        public static void Miss(string reason, bool counted)
            {
            // Both counters rise whether or not the miss is counted. The flag travels only in the
            // event.
            if (run == null) return; missesInStep++; missesInPass++;
            Send("tutorial_miss", new Dictionary<string, object>{{"miss_reason", reason ?? ""}, {"miss_counted", counted}});
            }

        public static void IntroShown()
            { if (run != null) Send("tutorial_intro_shown", null); }
        public static void IntroDismissed(float seconds)
            { if (run != null) Send("tutorial_intro_dismissed", new Dictionary<string, object>{{"read_seconds", System.Math.Round((double)seconds, 1)}}); }

        public static void PassCompleted()
            { if (run != null) Send("tutorial_pass_complete", null); }

        public static void StepCompleted()
            {
            // Max keeps the count from falling when an earlier step is completed again.
            if (run == null) return; stepsCompleted = Math.Max(stepsCompleted, step);
            Send("tutorial_step_complete", null);
            }

        // The optional training-target run follows the scripted passes. It does not count toward
        // the steps completed.
        public static void PointCardShown()
            {
            if (run == null) return;
            // Unlike StepEntered there is no same-step check, so showing the card again restarts
            // the step's timing and counts.
            step = PointStep; stepAt = Now; pass = 0; missesInStep = missesInPass = passesInStep = 0;
            Send("tutorial_step_start", null);   // a step boundary: downstream sessionisers split here
            Send("tutorial_card", null);
            }
        public static void PointStarted()
            { if (run != null) { pointStarted = true; Send("tutorial_point_started", null); } }
        // Counted as a miss in its step before sending, because the event is emitted straight after and
        // must carry the count including itself.
        public static void GuideScoredFirst(int attempt)
            { if (run != null) { missesInStep++; Send("tutorial_guide_scored_first", new Dictionary<string, object>{{"attempt", attempt}}); } }
        /// <summary>
        /// "reason" is a bool, true from the second attempt onward.
        /// </summary>
        public static void PointRetry(int attempt)
            { if (run != null) Send("tutorial_point_retry", new Dictionary<string, object>{{"attempt", attempt}, {"reason", attempt >= 2}}); }

        // Marks every step complete and ends the run.
        public static void RunCompleted()
            {
            if (run == null) return;
            // Set to the full 13 before the final step_complete, whatever steps were actually
            // completed.
            stepsCompleted = StepIds.Length;
            Send("tutorial_step_complete", null);
            Send("tutorial_complete", null);
            // Cleared only after both sends, because Send reads the run id and run timing.
            run = null;
            // A later restart enters by whatever the player then does, which this session cannot know.
            Entry = "direct";
            }
        public static void RunLeft(string how)
            {
            if (run == null) return;
            // seen_point_card carries pointStarted, which is set when the training-target run
            // starts.
            Send("tutorial_exit", new Dictionary<string, object>{{"exit_path", how}, {"seen_point_card", pointStarted}});
            run = null;
            Entry = "direct";
            }

        /// <summary>
        /// Quitting mid-run is logged as an exit with path "closed".
        /// </summary>
        static void OnQuitAbandon() => RunLeft("closed");

        // Static state can outlive a play session, so the next tutorial_start would inherit the
        // previous session's run id.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
            {
            run = null; welcomeSent = false; Entry = "direct"; Track = "unknown";
            // Removing before adding keeps a repeated Reset from attaching a second handler.
            UnityEngine.Application.quitting -= OnQuitAbandon;
            UnityEngine.Application.quitting += OnQuitAbandon;
            }

        static int step, pass, missesInStep, missesInPass, passesInStep, stepsCompleted;
        static double runAt, stepAt, passAt;
        static bool welcomeSent, pointStarted;
        }
    }
