using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// A wizard's casting voice: the callouts (one per spell) that speak when the wizard casts it.
    public sealed class WizardCasting
    {
        public const string DashSlot = "skills-dash", StrikeSlot = "skills-strike";
        public Transform Callouts { get; }

        public WizardCasting(WizardMotor motor)
        {
            Callouts = new GameObject("Cast callouts").transform;
            Callouts.SetParent(motor.transform, false);
            Add(motor, DashSlot);
            Add(motor, StrikeSlot);
        }

        void Add(WizardMotor motor, string slot)
        {
            var callout = new GameObject(slot).AddComponent<CastAudio>();
            callout.transform.SetParent(Callouts, false);
            callout.motor = motor;
            callout.slot = slot;
        }
    }

    /// One callout: the sound slot it speaks from its clip dictionary (the match's, or a replay's) when
    /// its wizard casts the spell.
    public sealed class CastAudio : MonoBehaviour
    {
        public WizardMotor motor;
        public string slot;
        public Dictionary<string, AudioClip> Registry;
        AudioSource voice;
        uint seen;

        void Awake()
        {
            voice = gameObject.AddComponent<AudioSource>();
            voice.spatialBlend = 1f;
        }

        uint Event => motor == null ? 0u
            : slot == WizardCasting.DashSlot ? (uint)motor.DashEvent
            : motor.world != null && motor.world.Ember != null ? motor.world.Ember.StrikeEventOf(motor) : 0u;

        void Update()
        {
            uint now = Event;
            if (now == seen) return;
            seen = now;
            CourtAudio sound = motor.world != null ? motor.world.GetComponent<CourtAudio>() : null;
            Registry ??= sound != null ? sound.Cast : null;
            if (Registry == null || sound == null || sound.Muted || !Registry.TryGetValue(slot, out AudioClip clip) || clip == null) return;
            voice.PlayOneShot(clip, sound.EffectsLevel);
        }
    }
}
