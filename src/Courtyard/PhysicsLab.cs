using UnityEngine;

namespace Torrinex
{
    /// The world's physics as the admin pages, the settings history and the online rooms handle
    /// it: exported and imported whole (the tuning's JSON), aligned with a host's, reset to the
    /// game's defaults, and a few game and session rules set together. A local change is kept
    /// (Flush) and carried across a world reload.
    public sealed class PhysicsLab
    {
        readonly Courtyard world;
        public bool Open { get; set; }
        public int Page { get; set; }
        // Changed here since the world booted (or since the last reset).
        public bool Changed { get; private set; }

        public PhysicsLab(Courtyard world) { this.world = world; }

        string Key => "Torrinex.Physics." + Ruleset.SchemeOf(world.tuning);

        public string Export() => JsonUtility.ToJson(world.tuning);

        public void Import(string physics)
        {
            if (string.IsNullOrEmpty(physics)) return;
            JsonUtility.FromJsonOverwrite(physics, world.tuning);
            Changed = true;
        }

        // Keeps the local physics for the scheme.
        public void Flush()
        {
            if (!Changed) return;
            PlayerPrefs.SetString(Key, Export());
            PlayerPrefs.Save();
        }

        // The game's physics: the scheme's defaults under the published configuration.
        public void ResetDefaults()
        {
            ControlScheme scheme = Ruleset.SchemeOf(world.tuning);
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(world.TuningSource), world.tuning);
            Courtyard.ApplySchemeDefaults(world.tuning, scheme);
            if (!string.IsNullOrEmpty(world.PublishedPhysics)) GameConfiguration.Apply(world.tuning, world.PublishedPhysics);
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
            Changed = false;
        }

        public void SetGameRules(float emberDynamicFriction, float emberStaticFriction, float duelMatchSeconds)
        {
            world.tuning.emberDynamicFriction = emberDynamicFriction;
            world.tuning.emberStaticFriction = emberStaticFriction;
            world.tuning.duelMatchSeconds = duelMatchSeconds;
            Changed = true;
        }

        public void SetSessionRules(float goalReplayExtraLead, float partyInviteSeconds)
        {
            world.tuning.goalReplayExtraLead = goalReplayExtraLead;
            world.tuning.partyInviteSeconds = partyInviteSeconds;
            Changed = true;
        }

        // A room's host physics (or this machine's own again, after a check compared them).
        public void ApplyNetworkProfile(string tuning)
        {
            if (!string.IsNullOrEmpty(tuning)) JsonUtility.FromJsonOverwrite(tuning, world.tuning);
        }

        // The host's physics as a guest aligns with it for the match.
        public void ApplyNetworkTuning(string tuning) => ApplyNetworkProfile(tuning);
    }
}
