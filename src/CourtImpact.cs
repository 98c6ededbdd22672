using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrinex
{
    /// <summary>
    /// Shows what a strike did to the wizards and the ball behind the ball: a push and a
    /// flinch aimed where the ball was sent, the air drawn in at whatever caught it, a
    /// camera kick for whoever is by, a pad's rumble for the caster wherever they are.
    ///
    /// All of it is local presentation, fired from the same event that tumbles the target
    /// everywhere, so nothing here is in the wire protocol and nothing needs to be.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class CourtImpact : MonoBehaviour
    {
        /// <summary>
        /// Read without a null check throughout, so it must be assigned before any event arrives.
        /// </summary>
        public Courtyard world;

        /// <summary>Strikes that knocked (or checked) someone over in any room.</summary>
        public int Kicks { get; private set; }

        /// <summary>Pads asked to rumble, whether or not the hardware obliged.</summary>
        public int Rumbles { get; private set; }

        /// <summary>Times a wizard's body was held where the ball sent it.</summary>
        public int Holds { get; private set; }

        /// <summary>
        /// Channels above 1 only read brighter than white where rendering keeps HDR values.
        /// </summary>
        public static readonly Color Hot = new Color(2.6f, 2.2f, 1.5f, 1f);
        public static readonly Color Dust = new Color(0.72f, 0.68f, 0.62f, 0.5f);

        /// <summary>How long a body stays where a strike placed it, and how softly the
        /// snap back to where the wizard is reads when it expires.</summary>
        private const float HoldEase = 0.07f;

        private CourtFlourishes effects;
        private CourtFeedback feedback;
        private bool rumbling;

        private void Start()
        {
            // Both are looked up on this GameObject only; a missing feedback means no events are
            // ever received.
            effects = gameObject.GetComponent<CourtFlourishes>();
            feedback = gameObject.GetComponent<CourtFeedback>();
            if (feedback != null)
            {
                feedback.Raised += On;
            }
        }

        private void OnDestroy()
        {
            if (feedback != null)
            {
                feedback.Raised -= On;
            }
            StopRumble();
        }

        private void OnDisable()
        {
            StopRumble();
        }

        private void On(CourtEvent e)
        {
            // Without the flourishes component, the whole event is skipped, including kicks,
            // rumble and holds.
            if (effects == null)
            {
                return;
            }
            WizardMotor local = world.LocalWizard;
            // Every event reaches every room; only the one whose `who` is the local wizard gets
            // the caster's kick and rumble.
            bool mine = e.who != null && e.who == local;
            Camera camera = local != null && local.view != null ? local.view.GetComponent<Camera>() : null;
            // With no local camera, ripples that face the viewer face straight up instead.
            Vector3 presence = camera != null ? (camera.transform.position - e.point).normalized : Vector3.up;
            // 1 at 6 units or closer, 0 at 26 or farther; 16 units gives 0.5.
            float near = camera != null ? Mathf.InverseLerp(26f, 6f, Vector3.Distance(camera.transform.position, e.point)) : 0f;
            float strength = e.strength;

            switch (e.kind)
            {
                case CourtMoment.StrikeSwing:
                    // The air being drained where the ball is leaving.
                    effects.BurstCone(e.point, e.direction, CourtFlourishes.Ice, 4, 2.6f, 0.5f, 1f);
                    break;

                case CourtMoment.StrikeHit:
                case CourtMoment.Knocked:
                    effects.Ripple(e.point, presence, Hot, 0.45f + 0.55f * strength, 0.13f);
                    effects.Ripple(e.point, e.direction, CourtFlourishes.Honey, 1.1f + 1.3f * strength, 0.36f);
                    effects.Flash(e.point, Hot, 1f + 0.6f * strength);
                    // 18 particles at strength 0, 25 at 0.5, 32 at 1.
                    effects.BurstCone(e.point, e.direction, CourtFlourishes.Honey, 18 + Mathf.RoundToInt(14f * strength), 4.5f + 5f * strength, 1.5f, 2.6f);

                    // The ball springs and snaps where it struck, and the body it struck
                    // is held there for a beat before it bounces home to the wizard.
                    world.Ember.Punch(0.6f + 0.4f * strength);
                    // The ball's visual is reset to its local rest every frame; a wizard's body
                    // keeps whatever local offset it has.
                    Hold(world.Ember.visual, true, 0.035f + 0.02f * strength);
                    if (e.who.appearance != null)
                    {
                        Hold(e.who.appearance.VisualBody, false, 0.04f + 0.03f * strength);
                    }

                    if (mine)
                    {
                        Kick(e.direction, 0.55f + 0.45f * strength);
                        Rumble(0.35f + 0.4f * strength, 0.9f, 0.11f);
                    }
                    else
                    {
                        Kick(e.direction, 0.3f * near);
                    }
                    break;

                case CourtMoment.StrikeNudge:
                    effects.Ripple(e.point, presence, CourtFlourishes.Honey, 0.5f, 0.16f);
                    effects.BurstCone(e.point, e.direction, CourtFlourishes.Honey, 6, 2.4f, 0.6f, 1f);
                    world.Ember.Punch(0.3f);
                    if (mine)
                    {
                        Rumble(0.15f, 0.3f, 0.06f);
                    }
                    break;

                case CourtMoment.Dash:
                    effects.Ripple(e.point + Vector3.up * 0.05f, Vector3.up, CourtFlourishes.Ice, 1.3f, 0.3f);
                    effects.BurstCone(e.point + Vector3.up * 0.15f, Vector3.up - e.direction * 0.4f, Dust, 14, 3.2f, 2.4f, 3.6f);
                    effects.BurstCone(e.point + Vector3.up * 0.9f, -e.direction, CourtFlourishes.Ice, 10, 5f, 0.9f, 2.2f);
                    if (mine)
                    {
                        Kick(-e.direction, 0.3f);
                        Rumble(0.3f, 0.15f, 0.08f);
                    }
                    break;

                case CourtMoment.DashHit:
                    effects.Flash(e.point, Hot, 1.4f);
                    effects.Ripple(e.point, e.direction, CourtFlourishes.Honey, 1.5f, 0.34f);
                    effects.BurstCone(e.point, e.direction, CourtFlourishes.Honey, 18, 5f, 0.7f, 2.2f);
                    if (mine)
                    {
                        Kick(e.direction, 0.7f);
                        Rumble(0.7f, 0.6f, 0.14f);
                    }
                    else
                    {
                        Kick(e.direction, 0.4f * near);
                    }
                    break;

                case CourtMoment.StrikeHeld:
                    // The cast flaring into a plunge, colder because the ball never left.
                    world.Ember.Twang(e.direction, 1f);
                    effects.Ripple(e.point, e.direction, CourtFlourishes.Honey, 0.9f, 0.3f);
                    effects.Flash(e.point, CourtFlourishes.Honey, 0.8f);
                    if (mine)
                    {
                        Rumble(0.5f, 0.9f, 0.18f);
                    }
                    else if (world.Ember.Owner != null && world.Ember.Owner == local)
                    {
                        Rumble(0.3f, 0.7f, 0.14f);
                    }
                    break;

                case CourtMoment.Bump:
                    effects.Ripple(e.point, e.direction, CourtFlourishes.Ice, 1.2f, 0.3f);
                    effects.BurstCone(e.point, e.direction, CourtFlourishes.Ice, 10, 3.5f, 1.1f, 1.8f);
                    // The body, not the whole root -- the counter moves the appearance.
                    if (e.who.appearance != null)
                    {
                        Hold(e.who.appearance.VisualBody, false, 0.05f);
                    }
                    if (mine)
                    {
                        Kick(-e.direction, 0.8f);
                        Rumble(0.8f, 0.5f, 0.16f);
                    }
                    else
                    {
                        Kick(-e.direction, 0.3f * near);
                    }
                    break;

                case CourtMoment.Catch:
                    // The ball pulls THROUGH the hand: spring the model only -- the aim
                    // point stays on the glow while the cast is received.
                    world.Ember.Punch(0.3f + 0.5f * strength);
                    // Soft catches only spring the ball; bursts start above 0.45 strength and the
                    // camera kick above 0.6.
                    if (strength > 0.45f)
                    {
                        effects.Ripple(e.point, presence, CourtFlourishes.Honey, 0.7f + 0.5f * strength, 0.2f);
                        effects.BurstCone(e.point, e.direction, CourtFlourishes.Honey, 8, 2.5f, 0.8f, 1.8f);
                    }
                    if (mine)
                    {
                        Rumble(0.12f + 0.4f * strength, 0.1f + 0.3f * strength, 0.07f);
                        if (strength > 0.6f)
                        {
                            Kick(-e.direction, 0.3f * strength);
                        }
                    }
                    break;

                case CourtMoment.Release:
                    world.Ember.Punch(0.25f + 0.3f * strength);
                    if (mine)
                    {
                        Rumble(0.08f + 0.2f * strength, 0.25f, 0.05f);
                    }
                    break;

                case CourtMoment.Land:
                    // Landings at 0.35 strength or less show nothing.
                    if (strength > 0.35f)
                    {
                        effects.Ripple(e.point + Vector3.up * 0.04f, Vector3.up, Dust, 0.8f + 1.1f * strength, 0.34f);
                        effects.BurstCone(e.point + Vector3.up * 0.1f, Vector3.up, Dust, 8 + Mathf.RoundToInt(8f * strength), 1.6f + strength, 1.6f, 3f);
                        if (mine)
                        {
                            Kick(Vector3.down, 0.45f * strength);
                            Rumble(0.5f * strength, 0.1f, 0.08f);
                        }
                    }
                    break;

                // A goal kicks and rumbles every local player, whoever scored.
                case CourtMoment.Goal:
                    Kick(Vector3.up, 0.5f);
                    Rumble(0.55f, 0.55f, 0.32f);
                    break;
            }
        }

        private void Kick(Vector3 direction, float amount)
        {
            OrbitCamera view = world.LocalWizard != null ? world.LocalWizard.view : null;
            // Amounts at or below 0.02 are dropped. This is how `0.3f * near` fades to nothing for
            // distant onlookers.
            if (view == null || amount <= 0.02f)
            {
                return;
            }
            if (view.Kick(direction, amount))
            {
                Kicks++;
            }
        }

        private void Rumble(float low, float high, float seconds)
        {
            OrbitCamera view = world.LocalWizard != null ? world.LocalWizard.view : null;
            if (view == null || !view.Settings.rumble)
            {
                return;
            }
            // Counted before the hardware checks, so batch mode, keyboard play or an absent pad
            // still count a rumble.
            Rumbles++;
            if (Application.isBatchMode
                || !world.Input.UsingGamepad
                || Gamepad.current == null)
            {
                return;
            }
            using (Hitches.Span _ = Hitches.Measure(Hitch.Rumble))
            {
                // Clamped because scaled strengths can ask for more than full speed.
                Gamepad.current.SetMotorSpeeds(Mathf.Clamp01(low), Mathf.Clamp01(high));
            }
            rumbling = true;
            // Max keeps a short rumble from cutting a longer one short, though the motor speeds
            // are always those of the latest call.
            rumbleUntil = Mathf.Max(rumbleUntil, Time.unscaledTime + seconds);
        }

        private void StopRumble()
        {
            // Only a pad this component set spinning gets zeroed, so teardown with no rumble
            // writes nothing to the hardware.
            if (!rumbling)
            {
                return;
            }
            rumbling = false;
            if (Gamepad.current != null)
            {
                using (Hitches.Span _ = Hitches.Measure(Hitch.Rumble))
                {
                    Gamepad.current.SetMotorSpeeds(0f, 0f);
                }
            }
        }

        /// <summary>Keeps a transform where it was placed for a moment, then lets go of it
        /// so the component that drives it resumes from exactly where it left off.</summary>
        private void Hold(Transform visual, bool resetLocal, float seconds)
        {
            // The root belongs to the motor; holding it would fight deterministic movement.
            if (visual == null || visual.parent == null)
            {
                return;
            }

            // The same body struck twice inside a beat is one holding, not two queued.
            foreach (Held existing in holds)
            {
                if (existing.visual == visual)
                {
                    existing.until = Mathf.Max(existing.until, Time.unscaledTime + seconds);
                    return;
                }
            }

            // The world pose is captured once here; every later frame pulls the body back toward
            // it.
            holds.Add(new Held
            {
                visual = visual,
                world = visual.position,
                restLocal = visual.localPosition,
                resetLocal = resetLocal,
                until = Time.unscaledTime + seconds,
            });
            Holds++;
        }

        private readonly List<Held> holds = new List<Held>();

        private void LateUpdate()
        {
            // A pause stops the motors at once, because unscaled time keeps running while the game
            // is paused.
            if (rumbling && (Time.unscaledTime >= rumbleUntil || world.Input.Paused))
            {
                StopRumble();
            }

            HoldBodies();
        }

        /// <summary>Holds struck bodies where their stroke put them, then releases each one
        /// with a short ease home so the snap back to where the wizard is doesn't pop.</summary>
        private void HoldBodies()
        {
            // Walked backwards so RemoveAt never skips the next entry.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                Held held = holds[i];
                if (held.visual == null)
                {
                    // The room left before the beat was over.
                    holds.RemoveAt(i);
                    continue;
                }

                // The ball's visual is put back at its resting local offset every frame before the
                // blend, so when the hold drops, it is already where its parent expects it.
                if (held.resetLocal)
                {
                    held.visual.localPosition = held.restLocal;
                }

                // Negative while the hold is still running, so the body sits at its held pose;
                // afterwards the ease lasts HoldEase. For example, 0.035 s past `until` gives 0.5
                // of the ease, SmoothStep 0.5, and a weight of 0.5.
                float elapsed = Time.unscaledTime - held.until;
                if (elapsed >= HoldEase || world.Input.Paused)
                {
                    holds.RemoveAt(i);
                    continue;
                }

                Vector3 now = held.visual.position;
                // More than 1.6 units from the held pose means the body has been carried off, and
                // pulling it back would drag it across the court.
                if (Vector3.Distance(now, held.world) > 1.6f)
                {
                    // The body moved anyway -- the wizard's next root position already stands.
                    holds.RemoveAt(i);
                    continue;
                }

                // Holds at the pose, then eases home tangent-flat over the last stretch,
                // so the boundary frame is still and the body doesn't pop.
                float weight = elapsed <= 0f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, elapsed / HoldEase);
                held.visual.position = Vector3.Lerp(now, held.world, weight);
            }
        }

        private sealed class Held
        {
            public Transform visual;
            public Vector3 world;
            public Vector3 restLocal;
            public bool resetLocal;
            public float until;
        }

        /// <summary>
        /// Starts in the past so the first Max takes the new end time.
        /// </summary>
        private float rumbleUntil = -1f;
    }
}
