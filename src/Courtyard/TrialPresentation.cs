using System;
using UnityEngine;

namespace Torrinex
{
    /// What the trials show around an attempt: when one worth keeping finishes, its results card
    /// waits (Pending) until shown, then stays up for a while (or as long as the results page
    /// holds it); a saved run can be played back. While either shows, the presentation is Busy and
    /// the trial chamber waits. Each attempt carries the submission its ghost would ride with.
    public sealed class TrialPresentation : MonoBehaviour
    {
        const float ResultSeconds = 6f;
        public bool Pending { get; private set; }
        public bool Busy { get; private set; }
        public bool Replaying { get; private set; }
        public TrialReplaySubmission Submission { get; private set; }
        float resultsUntil, replayEnds;
        bool held;
        Action replayDone;

        public float ResultSecondsLeft => Busy && !Replaying ? Mathf.Max(0f, resultsUntil - Time.unscaledTime) : 0f;

        public void ResetAttempt()
        {
            Pending = Busy = Replaying = false;
            replayDone = null;
            Submission = new TrialReplaySubmission();
        }

        public void FinishAttempt() { Pending = true; }

        public void ShowResults()
        {
            Pending = false;
            Busy = true;
            Replaying = false;
            resultsUntil = Time.unscaledTime + ResultSeconds;
        }

        // The results page keeps the card up while it is open.
        public void HoldResults() { held = true; }

        // The presentation's acts: 1 shows the results, 2 closes them.
        public void Act(int act)
        {
            if (act <= 1) ShowResults();
            else { Busy = Replaying = false; Pending = false; }
        }

        // Plays a saved run back for its length, then hands back.
        public void PlayRun(TrialRun run, Action done)
        {
            Pending = false;
            Busy = Replaying = true;
            replayEnds = Time.unscaledTime + Mathf.Max(1f, run != null ? run.Duration : 0f);
            replayDone = done;
        }

        void Update()
        {
            // With no score zone of its own to reveal it, a finished attempt's card shows at once.
            if (Pending) ShowResults();
            if (Replaying && Time.unscaledTime >= replayEnds)
            {
                Replaying = Busy = false;
                Action done = replayDone;
                replayDone = null;
                done?.Invoke();
            }
            else if (Busy && !Replaying && !held && Time.unscaledTime >= resultsUntil) Busy = false;
            held = false;
        }
    }
}
