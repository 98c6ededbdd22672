using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Watches the court from one place and reports what happened to whoever needs to
    /// react -- effects, cameras, overlays, sound. Reacting where the event originates
    /// is how a game grows until a small change breaks distant feedback.
    ///
    /// The same signals are the oracle: two clients can compare what was felt without
    /// reading animation timers.
    /// </summary>
    [DefaultExecutionOrder(240)]
    public sealed class CourtFeedback : MonoBehaviour
    {
        public Courtyard world;

        /// <summary>How many of each moment there have been this session. The unseen half
        /// of feedback: an effect shows once, this measures that it happened.</summary>
        public int Count(CourtMoment kind) => counts[(int)kind];

        public event Action<CourtEvent> Raised;

        private void Raise(CourtEvent e)
        {
            counts[(int)e.kind]++;
            Raised?.Invoke(e);
        }

        private readonly int[] counts = new int[Enum.GetValues(typeof(CourtMoment)).Length];

        private Seen[] seen;
        private int room = -999;
        private int score0;
        private int score1;
        private int freeGoals;
        private Vector3 emberAt;
        private float emberSpeed;

        /// <summary>One wizard's remembered state, for edges.</summary>
        private sealed class Seen
        {
            public uint strike;
            public uint dash;
            public int bump;
            public bool held;
            public bool grounded;
            public Vector3 position;
            public float fall;
        }

        // Watching runs late on purpose: everything it reads -- motors, the ball, goals --
        // has already moved and decided this frame, so an event is reported once, about a
        // settled frame, instead of twice about two different ones.
        private void LateUpdate()
        {
            if (world == null || world.Wizards == null || world.Ember == null || world.Input.Paused)
            {
                return;
            }

            Ember ball = world.Ember;
            Vector3 emberPosition = ball.transform.position;

            if (seen == null || seen.Length != world.Wizards.Length || room != world.Trials.Current)
            {
                // A new court: rebaseline everything without reporting a single event,
                // or entering a room fires every effect on it at once.
                room = world.Trials.Current;
                seen = new Seen[world.Wizards.Length];
                for (int i = 0; i < seen.Length; i++)
                {
                    WizardMotor w = world.Wizards[i];
                    seen[i] = new Seen
                    {
                        strike = ball.StrikeEventOf(w),
                        dash = w.DashEvent,
                        bump = w.HoopBumps,
                        held = Holds(w),
                        grounded = w.OnSolidGround,
                        position = w.transform.position,
                    };
                }
                score0 = world.Trials.Duel ? world.Trials.DuelScore[0] : 0;
                score1 = world.Trials.Duel ? world.Trials.DuelScore[1] : 0;
                freeGoals = world.Trials.FreePlayGoals;
                emberAt = emberPosition;
                emberSpeed = ball.Speed;
                return;
            }

            Vector3 heading = emberPosition - emberAt;
            Vector3 along = heading.sqrMagnitude > 1e-6f ? heading.normalized : Vector3.forward;

            for (int i = 0; i < seen.Length; i++)
            {
                WizardMotor w = world.Wizards[i];
                Seen s = seen[i];
                Vector3 position = w.transform.position;
                // A wizard who jumped far since last frame was placed, not moved: no feedback.
                bool near = Vector3.Distance(position, s.position) < 3f;

                // Strikes: what the ball did for this wizard.
                uint stroke = ball.StrikeEventOf(w);
                if (stroke != s.strike)
                {
                    StrikeFeedback cue = ball.StrikeCueOf(w);
                    bool landed = (stroke - s.strike) >= 2
                        && (cue == StrikeFeedback.Hit || cue == StrikeFeedback.Knocked || cue == StrikeFeedback.Nudge || cue == StrikeFeedback.Held);
                    s.strike = stroke;

                    // More than one strike since last frame: the swing itself was skipped,
                    // so it is shown before what it did.
                    if (near && w.tuning.StakesStrike && landed)
                    {
                        Raise(new CourtEvent(CourtMoment.StrikeSwing, w, Hand(w), w.transform.forward, 1f));
                    }

                    if (near && w.tuning.StakesStrike)
                    {
                        switch (cue)
                        {
                            case StrikeFeedback.Swing: Raise(new CourtEvent(CourtMoment.StrikeSwing, w, Hand(w), w.transform.forward, 1f)); break;
                            case StrikeFeedback.Hit: Raise(new CourtEvent(CourtMoment.StrikeHit, w, emberPosition, along, ball.Speed / 26f)); break;
                            case StrikeFeedback.Knocked: Raise(new CourtEvent(CourtMoment.Knocked, w, emberPosition, along, 0.6f + ball.Speed / 40f)); break;
                            case StrikeFeedback.Nudge: Raise(new CourtEvent(CourtMoment.StrikeNudge, w, emberPosition, along, 0.25f)); break;
                            case StrikeFeedback.Held: Raise(new CourtEvent(CourtMoment.StrikeHeld, w, emberPosition, ball.LastStrikeHeldAxis, 0.8f)); break;
                        }
                    }
                }

                // Dashes and the lunge ending.
                if (w.DashEvent != s.dash)
                {
                    s.dash = w.DashEvent;
                    if (near && w.tuning.StakesDash)
                    {
                        if (w.DashCue == DashFeedback.Dash)
                        {
                            Raise(new CourtEvent(CourtMoment.Dash, w, position, w.DashDirection, 0.6f));
                        }
                        else if (w.DashCue == DashFeedback.Hit)
                        {
                            Raise(new CourtEvent(CourtMoment.DashHit, w, position + Vector3.up + w.DashDirection * 0.6f, w.DashDirection, 0.9f));
                        }
                    }
                }

                // Hoop counters: a bounce that found a neutral counter.
                if (w.HoopBumps != s.bump)
                {
                    s.bump = w.HoopBumps;
                    if (near)
                    {
                        Raise(new CourtEvent(CourtMoment.Bump, w, w.LastHoopBumpPoint, w.LastHoopBumpNormal, 0.7f));
                    }
                }

                // Catch and release, for whoever is by.
                bool holding = Holds(w);
                if (holding != s.held && near)
                {
                    Raise(holding
                        ? new CourtEvent(CourtMoment.Catch, w, emberPosition, -along, emberSpeed / 22f)
                        : new CourtEvent(CourtMoment.Release, w, emberPosition, along, ball.Speed / 24f));
                }

                // Landing on a floor.
                if (w.OnSolidGround && !s.grounded && near)
                {
                    Raise(new CourtEvent(CourtMoment.Land, w, position, Vector3.down, w.LastLandingCrashed ? 1f : s.fall / 16f));
                }

                // The fall speed is remembered so the next landing knows how hard it came down.
                s.fall = w.OnSolidGround ? 0f : Mathf.Max(0f, -w.Velocity.y);

                s.held = holding;
                s.grounded = w.OnSolidGround;
                s.position = position;
            }

            // Goals, for whoever is near one.
            if (world.Trials.Duel)
            {
                for (int side = 0; side < 2; side++)
                {
                    int delta = world.Trials.DuelScore[side] - (side == 0 ? score0 : score1);
                    if (delta > 0)
                    {
                        Raise(new CourtEvent(CourtMoment.Goal, null, world.Trials.GoalTarget(side, delta).centre, Vector3.up, 1f, side));
                    }
                }
                score0 = world.Trials.DuelScore[0];
                score1 = world.Trials.DuelScore[1];
            }
            else if (world.Trials.FreePlayGoals > freeGoals)
            {
                int side = world.Trials.LastFreePlayGoalSide;
                Raise(new CourtEvent(CourtMoment.Goal, null, world.Trials.GoalTarget(side, world.Trials.LastFreePlayGoalPoints).centre, Vector3.up, 1f, side));
            }

            freeGoals = world.Trials.FreePlayGoals;
            emberAt = emberPosition;
            emberSpeed = ball.Speed;
        }

        /// <summary>Whether whoever is being read is the ball's holder. In a duel the
        /// caster is the challenger or the host, not the local wizard, so that can't be
        /// asked of <see cref="Courtyard.LocalWizard"/>.</summary>
        private bool Holds(WizardMotor w)
        {
            return w == world.Wizard ? world.Ember.Held : (world.Ember.CasterOf(w)?.Held ?? false);
        }

        /// <summary>Where a wizard's hand is this frame -- the ball's leaving side when
        /// the effect is theirs, and nothing when it is someone else's.</summary>
        private static Vector3 Hand(WizardMotor w)
        {
            return w.appearance != null && w.appearance.CastingHand != null
                ? w.appearance.CastingHand.position
                : w.ForceAnchor;
        }
    }
}
