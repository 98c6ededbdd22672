using UnityEngine;

namespace Torrinex
{
    /// The local wizard's earned stats: concentration grows with casting, airtime mastery with
    /// flight, fire resistance with holding a hot ember, each at its progression speed. They are
    /// saved, and put into the world's tuning; a previewed set (an admin trying values) is not
    /// earned and does not count for the boards until the earned ones are restored.
    public sealed class WizardProgress
    {
        const string Key = "Torrinex.Progress.";
        const float Rate = 1f / 3600f;   // an hour of the activity at normal speed earns a stat in full
        readonly Courtyard world;
        public bool PreviewStats { get; set; }

        public WizardProgress(Courtyard world) { this.world = world; }

        static float Earned(string stat) => PlayerPrefs.GetFloat(Key + stat, 0f);

        public void RestoreEarnedStats()
        {
            PreviewStats = false;
            world.tuning.concentration = Earned("concentration");
            world.tuning.airtimeMastery = Earned("airtime");
            world.tuning.fireResistance = Earned("fire");
        }

        // One frame of play by the local wizard.
        public void Tick(float dt)
        {
            WizardMotor wizard = world.LocalWizard;
            Ember ember = world.LocalEmber;
            if (PreviewStats || !world.tuning.progressionScaling || wizard == null || ember == null || wizard.input.Paused) return;
            MagicTuning t = world.tuning;
            if (ember.CasterOf(wizard)?.Pulling == true) t.concentration = Earn("concentration", t.concentration, dt * t.manaLevel / 100f);
            if (!wizard.OnSolidGround && !wizard.Parked) t.airtimeMastery = Earn("airtime", t.airtimeMastery, dt * t.heightLevel / 100f);
            if (ember.Owner == wizard && ember.Heat > 0.5f) t.fireResistance = Earn("fire", t.fireResistance, dt * t.movementLevel / 100f);
        }

        static float Earn(string stat, float value, float seconds)
        {
            if (seconds <= 0f || value >= 1f) return value;
            value = Mathf.Min(1f, value + seconds * Rate);
            PlayerPrefs.SetFloat(Key + stat, value);
            return value;
        }
    }
}
