using UnityEngine;

namespace Torrinex
{
    /// The sparring AI. It thinks at its difficulty's pace and drives its wizard only through the
    /// wizard's input, as a player would: it chases and catches a loose ember, carries it toward
    /// the rival goal and throws, and otherwise guards its own goal or challenges the holder.
    public class WizardBot : MonoBehaviour
    {
        public Courtyard world;
        public WizardMotor motor;
        public WizardInput input;
        public SparringDifficulty Difficulty { get; private set; } = SparringDifficulty.Adept;
        // The tutorial's guide may be told not to score.
        public bool ScoringAllowed { get; set; } = true;

        SparringStyle style;
        float nextThink, reactAt, windupUntil;
        Vector3 moveTarget;
        bool pull, sprint, strike, dash, throwing, chasing;
        float wander;

        public void Configure(SparringDifficulty difficulty)
        {
            Difficulty = difficulty;
            style = SparringOpponents.Style(difficulty);
            ResetDecisions();
        }

        public void ResetDecisions()
        {
            nextThink = reactAt = windupUntil = 0f;
            pull = sprint = strike = dash = throwing = chasing = false;
            moveTarget = motor != null ? motor.transform.position : Vector3.zero;
        }

        void Awake() { style = SparringOpponents.Style(Difficulty); }

        void FixedUpdate()
        {
            if (world == null || motor == null || input == null || motor.Parked || world.Trials == null) return;
            input.binding = InputBinding.Synthetic;
            if (!world.Trials.Duel || world.Trials.Match.Finished || world.Trials.KickoffActive || world.Menu != null && world.Menu.IsOpen && !world.Networked)
            {
                input.Feed(Vector2.zero, Vector2.zero, 0f, 0f, false, false, false, false);
                return;
            }
            if (Time.time >= nextThink) { Think(); nextThink = Time.time + style.ThinkInterval; }
            Drive();
        }

        void Think()
        {
            Ember ember = world.Ember;
            int team = world.TeamOf(motor);
            Vector3 self = motor.transform.position;
            Vector3 emberAt = ember.Body.position;
            Vector3 goal = world.Trials.DuelGoal(team);
            Vector3 ownGoal = world.Trials.DuelGoal(1 - team);
            wander = Random.Range(-style.Wander, style.Wander);
            strike = dash = false;
            // It reacts once, when the ember comes loose, not again at every thought.
            bool wasChasing = chasing;
            chasing = ember.Owner == null;

            if (ember.Owner == motor)
            {
                // Carry toward the rival goal; throw once in range and facing it.
                Vector3 to = goal - self;
                float range = world.tuning.throwSpeed * style.ThrowSpeed * 0.9f;
                // A guide told not to score keeps the ember where it is instead of carrying it in.
                moveTarget = ScoringAllowed ? goal : self;
                sprint = ScoringAllowed && to.magnitude > style.SprintDistance;
                if (ScoringAllowed && new Vector2(to.x, to.z).magnitude < range && !throwing)
                {
                    throwing = true;
                    windupUntil = Time.time + style.Windup;
                }
                pull = !throwing || Time.time < windupUntil;
                if (throwing && !pull) throwing = false;
                return;
            }
            throwing = false;
            WizardMotor holder = ember.Owner;
            if (holder != null && world.TeamOf(holder) != team)
            {
                // A rival holds it: challenge when close and bold enough, else guard the goal.
                float toHolder = Vector3.Distance(self, holder.transform.position);
                bool challenge = toHolder < style.DefendDistance || Random.value < style.ChallengeChance;
                moveTarget = challenge ? holder.transform.position : Vector3.Lerp(ownGoal, holder.transform.position, 0.3f);
                strike = challenge && ember.InStrikeZone(motor);
                sprint = toHolder > style.SprintDistance;
                pull = challenge;
                return;
            }
            if (holder != null)
            {
                // A teammate holds it: run ahead toward the goal.
                moveTarget = Vector3.Lerp(holder.transform.position, goal, 0.5f);
                pull = false;
                sprint = false;
                return;
            }
            // Loose: meet it where it will be.
            Vector3 meet = SparringOpponents.Intercept(self, emberAt, ember.Velocity * style.Prediction, world.tuning.RunSpeed, 1.5f);
            moveTarget = meet;
            float distance = Vector3.Distance(self, emberAt);
            pull = distance < world.tuning.CatchRadius * 2.5f;
            sprint = distance > style.SprintDistance;
            dash = StakesBotTactics.DashApproach(meet - self, motor.Velocity, motor.transform.forward, world.tuning, true) && Random.value < 0.3f;
            if (!wasChasing) reactAt = Time.time + style.Reaction;
        }

        void Drive()
        {
            Vector3 self = motor.transform.position;
            Vector3 delta = moveTarget - self;
            Vector3 move = StakesBotTactics.GroundMove(delta, motor.Velocity, world.tuning.RunSpeed, world.tuning.stakesBrakeAcceleration);
            move = Quaternion.Euler(0f, wander, 0f) * move;

            // Face where the ember should go: the rival goal when carrying, the ember otherwise.
            Vector3 look = motor.ember != null && motor.ember.Owner == motor
                ? world.Trials.DuelGoal(world.TeamOf(motor)) - self
                : world.Ember.Body.position - self;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f && motor.view != null) motor.view.Face(Quaternion.LookRotation(look).eulerAngles.y);

            Vector3 forward = motor.view != null ? motor.view.MovementForward : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            var stick = new Vector2(Vector3.Dot(move, right), Vector3.Dot(move, forward));
            bool react = Time.time >= reactAt;
            input.Feed(stick, Vector2.zero, pull && react ? 1f : 0f, 0f, false, false, dash && react, sprint,
                0f, false, strike && react);
            dash = strike = false;
        }
    }
}
