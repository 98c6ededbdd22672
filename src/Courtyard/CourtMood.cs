using UnityEngine;

namespace Torrinex
{
    /// The yard's lighting, as the party page steps it: the hour shown in each arena.
    public sealed class CourtMood
    {
        readonly Courtyard world;
        public CourtMood(Courtyard world) { this.world = world; }

        public void Cycle(int step)
        {
            TimesOfDay.Cycle(step);
            world.RefreshTimeOfDay();
        }
    }

    /// The glide's pull: how much of gravity a gliding wizard still feels, and how brightly the glide glows.
    public sealed class GravityGlide
    {
        public const float DefaultScale = 0.35f;
        public float GravityScale = DefaultScale;
        public float BrightIntensity = 0.5f;
    }

    /// Something in the yard that holds heat, cooled when the wizard resets.
    public sealed class HeatTarget
    {
        readonly Ember ember;
        public HeatTarget(Ember ember) { this.ember = ember; }
        public void ResetHeat() => ember.Cool();
    }
}
