namespace Torrinex
{
    /// The trials' coach: it counts the attempts made at the trial in play (a new trial starts
    /// the count again). The trial chamber tells it of each fresh attempt.
    public sealed class TrialCoach
    {
        readonly Courtyard world;
        int trial = -1;
        public int Attempts { get; private set; }

        public TrialCoach(Courtyard world) { this.world = world; }

        public void ResetAttempt()
        {
            int current = world.Trials != null ? world.Trials.Current : -1;
            if (current != trial) { trial = current; Attempts = 0; }
            Attempts++;
        }
    }
}
