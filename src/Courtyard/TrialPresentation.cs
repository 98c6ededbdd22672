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
        float resultsUntil, replayEnds, replayStarted;
        bool held;
        Action replayDone;
        // The attempt being recorded (a frame of the wizard and the ember each update) and the run played back.
        TrialRun recording, playing;
        Courtyard World => world != null ? world : world = GetComponent<Courtyard>();
        Courtyard world;

        public float ResultSecondsLeft => Busy && !Replaying ? Mathf.Max(0f, resultsUntil - Time.unscaledTime) : 0f;

        public void ResetAttempt()
        {
            Pending = Busy = Replaying = false;
            replayDone = null;
            Submission = new TrialReplaySubmission();
            recording = new TrialRun();
        }

        // A finished attempt worth keeping: its run is recorded (saved as the best run when it is a new record).
        public void FinishAttempt()
        {
            Pending = true;
            TrialChamber trials = World.Trials;
            if (recording == null || recording.frames.Count < 2) return;
            TrialVersion version = TrialVersion.Of(World);
            recording.trial = trials.Current;
            recording.score = trials.Score;
            recording.scheme = version.scheme;
            recording.configurationVersion = version.version;
            recording.configurationHash = version.hash;
            recording.recordSet = version.recordSet;
            recording.createdUtc = DateTime.UtcNow.ToString("o");
            recording.playerName = PlayerIdentity.Current ?? string.Empty;
            recording.gameVersion = Application.version;
            Submission.Record(recording, trials.NewRecord);
            recording = null;
        }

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
            replayStarted = Time.unscaledTime;
            replayEnds = replayStarted + Mathf.Max(1f, run != null ? run.Duration : 0f);
            replayDone = done;
            playing = run;
        }

        // Poses the wizard and the ember where the run had them at `time` into it.
        void Pose(TrialRun run, float time)
        {
            if (run == null || run.frames.Count == 0) return;
            float at = run.frames[0].time + time;
            int i = run.frames.FindIndex(f => f.time >= at);
            TrialRunFrame frame = run.frames[i < 0 ? run.frames.Count - 1 : i];
            World.Wizard.transform.position = frame.wizard;
            World.Ember.Teleport(frame.ember, Vector3.zero);
        }

        void Update()
        {
            // With no score zone of its own to reveal it, a finished attempt's card shows at once.
            if (Pending) ShowResults();
            if (recording != null && World.Trials.Active && !World.Trials.Finished && recording.frames.Count < 20000)
                recording.frames.Add(new TrialRunFrame { time = Time.time, wizard = World.Wizard.transform.position, ember = World.Ember.Body.position });
            if (Replaying) Pose(playing, Time.unscaledTime - replayStarted);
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
