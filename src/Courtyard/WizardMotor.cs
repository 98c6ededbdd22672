using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// A wizard's body. Every fixed tick it reads its WizardInput (local devices, bots and the
    /// network all drive it that way) and moves: running and sprinting on the ground, jumps and
    /// air jumps, the dash, freestyle flight and landings, the tackle, and being downed.
    public class WizardMotor : MonoBehaviour
    {
        public static readonly Vector3 ParkOffset = new Vector3(0f, -40f, -60f);
        // The body's centre of rotation in flight, above the feet.
        public static readonly Vector3 FlightPivot = new Vector3(0f, 0.9f, 0f);
        const float Skin = 0.05f, Height = 1.8f;

        public Courtyard world;
        public MagicTuning tuning;
        public WizardInput input;
        public OrbitCamera view;
        public WizardAppearance appearance;
        public Ember ember;
        // The wardrobe's rig that dresses this wizard.
        public WearableRig rig => GetComponentInChildren<WearableRig>();

        // ---- kinematic state ----
        public Vector3 Velocity { get; private set; }
        public bool OnSolidGround { get; private set; }
        public bool Grounded => OnSolidGround;
        public bool OnEmber { get; private set; }
        public bool Floating => !OnSolidGround && !FreestyleFlight;
        public Quaternion BodyRotation { get; private set; } = Quaternion.identity;
        public Vector3 FlightAngularVelocity => angularVelocity;
        public Vector3 ForceAnchor => transform.position + Vector3.up * tuning.forceAnchorHeight + transform.forward * 0.35f;
        public Vector3 CastingDirection => view != null ? view.transform.forward : transform.forward;
        public bool Immovable { get; set; }
        public bool Parked { get; private set; }
        public bool NetworkReplica { get; set; }
        Collider standingOn;
        Vector3 angularVelocity;
        public bool StandingOn(Collider surface) => OnSolidGround && surface != null && standingOn == surface;

        // ---- jumping ----
        public int Jumps { get; private set; }
        public int AirJumps { get; private set; }
        public int EmberJumps { get; private set; }
        int airJumpsUsed;
        public bool AirJumpAvailable => !OnSolidGround && airJumpsUsed < Mathf.RoundToInt(tuning.airJumps);
        bool predictedJump;
        public bool JumpBuffered => predictedJump || input != null && input.JumpQueued;
        public void QueuePredictedJump() { predictedJump = true; }

        // ---- flight ----
        public bool FreestyleFlight { get; private set; }
        public bool Gliding { get; private set; }
        public bool Sprinting { get; private set; }
        public float SprintSpent { get; private set; }
        public int FreestyleLandings { get; private set; }
        public FreestyleLandingResult LastLanding { get; private set; }
        public bool LastLandingCrashed => !LastLanding.Clean;
        public SkyRingProgress SkyFlight { get; } = new SkyRingProgress();
        float landingRecovery;
        // Airtime: boosting in flight spends it, standing on the ground refills it.
        public float Air { get; private set; } = 2f;

        // ---- dash ----
        public int Dashes { get; private set; }
        public bool Dashing => dashUntil > Time.time;
        public float DashCooldownRemaining => Mathf.Max(0f, dashReadyAt - Time.time);
        public bool DashReady => DashCooldownRemaining <= 0f && !Downed;
        public uint DashEvent { get; private set; }
        public DashFeedback DashCue { get; private set; }
        public Vector3 DashDirection { get; private set; }
        float dashUntil, dashReadyAt;
        int dashSeen;

        // ---- tackle ----
        public float TackleCharge { get; private set; }
        public bool TackleCharging { get; private set; }
        public bool TackleLunging => lungeUntil > Time.time;
        public Vector3 TackleDirection { get; private set; }
        public uint TackleEvent { get; private set; }
        public PushFeedbackKind TackleFeedback { get; private set; }
        public float TackleRecoveryRemaining => Mathf.Max(0f, tackleReadyAt - Time.time);
        float lungeUntil, tackleReadyAt, lastTackle = -100f;
        const float TackleRange = 2.2f, TackleCooldown = 1.5f, TackleChargeTime = 0.6f;

        // ---- damage ----
        public float DownedRemaining { get; private set; }
        public bool Downed => DownedRemaining > 0f;
        public bool Staggered => staggerRemaining > 0f;
        public float InjuryRemaining { get; private set; }
        public float ContactHeat { get; private set; }
        public bool ContactHeatOff { get; set; }
        float staggerRemaining;

        // ---- hoops ----
        public int HoopBumps { get; private set; }
        public Vector3 LastHoopBumpPoint { get; private set; }
        public Vector3 LastHoopBumpNormal { get; private set; }
        public void BumpHoop(Vector3 point, Vector3 normal) { HoopBumps++; LastHoopBumpPoint = point; LastHoopBumpNormal = normal; }

        // ---- tutorial ----
        bool tutorialMotion;
        Vector3? laneStart, laneEnd;
        bool guidedFlight; float guidedHeight;

        CapsuleCollider body;
        public WizardCasting Casting { get; private set; }

        void Awake()
        {
            Casting = new WizardCasting(this);
            body = gameObject.AddComponent<CapsuleCollider>();
            body.height = Height;
            body.radius = 0.45f;
            body.center = new Vector3(0f, Height * 0.5f, 0f);
        }

        // ---- placement ----
        public void ResetTo(Vector3 position)
        {
            transform.position = position;
            Velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
            BodyRotation = Quaternion.identity;
            FreestyleFlight = Gliding = false;
            airJumpsUsed = 0;
            DownedRemaining = staggerRemaining = landingRecovery = 0f;
            dashUntil = lungeUntil = 0f;
            SkyFlight.Reset();
        }
        public void ResetPosition() => ResetTo(transform.position);

        public void Face(Vector3 point)
        {
            Vector3 flat = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        }

        public void TurnToward(Vector3 point, float maxDegrees)
        {
            Vector3 flat = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), maxDegrees);
        }

        public void Nudge(Vector3 impulse) { if (!Immovable) Velocity += impulse; }
        public void DrillVelocity(Vector3 velocity) { Velocity = velocity; }
        // Launched: the body leaves the ground with this velocity.
        public void Lunge(Vector3 velocity) { Velocity = velocity; OnSolidGround = false; }

        // Parked seats wait out of the court: no simulation, no collisions.
        public void Park(Vector3 spot)
        {
            ResetTo(spot);
            Parked = true;
            foreach (Collider c in GetComponents<Collider>()) c.enabled = false;
            if (appearance != null) appearance.gameObject.SetActive(true);
        }

        public void Unpark(Vector3 position)
        {
            Parked = false;
            foreach (Collider c in GetComponents<Collider>()) c.enabled = true;
            ResetTo(position);
        }

        // The victory pose: held at the anchor, facing the court; the loser looks down.
        public void AnchorVictory(Vector3 anchor, bool loser)
        {
            ResetTo(anchor);
            Face(new Vector3(TrialChamber.Origin.x, anchor.y, TrialChamber.Origin.z));
            if (loser) BodyRotation = Quaternion.Euler(15f, 0f, 0f);
        }

        // ---- tutorial motion (the practice-yard partner's authored demonstrations) ----
        public void BeginTutorialMotion() { tutorialMotion = true; Velocity = Vector3.zero; }
        public void EndTutorialMotion() { tutorialMotion = false; Gliding = false; }

        public void TutorialPose(Vector3 position, Vector3 facing, float travel, bool grounded, bool gliding, bool dashing)
        {
            Vector3 previous = transform.position;
            transform.position = position;
            if (facing.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(facing, Vector3.up).normalized);
            Velocity = Time.deltaTime > 0f ? (position - previous) / Time.deltaTime : Vector3.zero;
            OnSolidGround = grounded;
            Gliding = gliding;
            if (dashing && !Dashing) { dashUntil = Time.time + tuning.stakesDashDuration; DashCue = DashFeedback.Dash; DashEvent++; }
        }

        public void ConstrainTutorialLane(Vector3 start, Vector3 end) { laneStart = start; laneEnd = end; }
        public void GuideTutorialFlight(bool guided, float height) { guidedFlight = guided; guidedHeight = height; }

        // ---- the tick ----
        void FixedUpdate()
        {
            // A replica body takes the host's snapshots; the network feeds the others' input.
            if (Parked || NetworkReplica || tutorialMotion || tuning == null || input == null) return;
            Step(Time.fixedDeltaTime);
        }

        public void Step(float dt)
        {
            Vector3 position = transform.position;
            Vector3 velocity = Velocity;
            DownedRemaining = Mathf.Max(0f, DownedRemaining - dt);
            staggerRemaining = Mathf.Max(0f, staggerRemaining - dt);
            InjuryRemaining = Mathf.Max(0f, InjuryRemaining - dt);
            landingRecovery = Mathf.Max(0f, landingRecovery - dt);
            if (!Dashing && DashCue == DashFeedback.Dash) DashCue = DashFeedback.None;
            bool control = !Downed && !input.Paused;

            // Ground and jumps.
            if (control && (input.ConsumeJump() | predictedJump))
            {
                predictedJump = false;
                if (OnSolidGround || OnEmber)
                {
                    velocity.y = tuning.JumpSpeed;
                    Jumps++;
                    if (OnEmber) EmberJumps++;
                    OnSolidGround = OnEmber = false;
                }
                else if (AirJumpAvailable)
                {
                    velocity.y = Mathf.Max(velocity.y, tuning.AirJumpSpeed);
                    airJumpsUsed++;
                    AirJumps++;
                }
            }

            // Running: toward the stick's heading relative to the camera.
            Vector2 stick = control ? input.Move : Vector2.zero;
            Vector3 forward = view != null ? view.MovementForward : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 wish = input.MoveInWorld ? Vector3.ClampMagnitude(new Vector3(stick.x, 0f, stick.y), 1f)
                : Vector3.ClampMagnitude(forward * stick.y + right * stick.x, 1f);
            Sprinting = control && input.SprintHeld && wish.sqrMagnitude > 0.01f && OnSolidGround;
            if (Sprinting) SprintSpent += tuning.sprintCost * dt;
            float speed = tuning.RunSpeed * (Sprinting ? tuning.sprintSpeedMultiplier : 1f) * (landingRecovery > 0f ? 0.5f : 1f);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 target = wish * speed;
            float accel = OnSolidGround
                ? (wish.sqrMagnitude > 0.01f ? tuning.stakesRunAcceleration : tuning.stakesBrakeAcceleration)
                : tuning.stakesRunAcceleration * 0.35f;
            // In freestyle flight the stick steers the body's attitude, not a run.
            if (!Dashing && !FreestyleFlight) flat = Vector3.MoveTowards(flat, target, accel * dt);
            if (wish.sqrMagnitude > 0.01f && !FreestyleFlight)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(wish), tuning.stakesTurnLimit * dt);

            // The dash: a short burst along the stick (or facing).
            if (input.LocalDashPressSequence != dashSeen)
            {
                dashSeen = input.LocalDashPressSequence;
                if (control && DashReady && (!tuning.stakes || tuning.StakesDash))
                {
                    DashDirection = wish.sqrMagnitude > 0.01f ? wish.normalized : transform.forward;
                    dashUntil = Time.time + tuning.stakesDashDuration;
                    dashReadyAt = Time.time + tuning.stakesDashDuration + tuning.stakesDashRecovery + tuning.stakesDashCooldown;
                    ember?.SpendEnergyOf(this, tuning.stakesDashCost);
                    Dashes++; DashEvent++; DashCue = DashFeedback.Dash;
                }
                else DashCue = Downed ? DashFeedback.Recovering : DashFeedback.Cooldown;
            }
            if (Dashing) flat = DashDirection * Mathf.Max(flat.magnitude, tuning.dashSpeed);

            // The tackle: charge while held, lunge on release.
            UpdateTackle(control, dt);
            if (TackleLunging) flat = TackleDirection * Mathf.Max(flat.magnitude, tuning.dashSpeed * 0.8f);

            velocity.x = flat.x; velocity.z = flat.z;

            // Freestyle flight: boost along the body's up, attitude from the stick.
            bool wasFlying = FreestyleFlight;
            if (tuning.freestyle && !OnSolidGround && control)
            {
                if (input.JumpHeld && Jumps > 0) FreestyleFlight = true;
                if (FreestyleFlight)
                {
                    BodyRotation = FreestyleRotation.Step(BodyRotation, ref angularVelocity, input.FlightStick, input.AirRoll,
                        Vector3.one * FreestyleRotation.DefaultRate, dt);
                    if (input.JumpHeld && Air > 0f)
                    {
                        velocity += BodyRotation * Vector3.up * tuning.freestyleThrust * dt;
                        Air = Mathf.Max(0f, Air - dt);
                    }
                }
            }
            Gliding = !OnSolidGround && control && input.GlideHeld && velocity.y < 0f;
            if (guidedFlight && !OnSolidGround) velocity.y = Mathf.Max(velocity.y, (guidedHeight - position.y) * 2f);

            // Gravity.
            if (!OnSolidGround) velocity.y -= tuning.Gravity * (Gliding ? (world != null ? world.whiteGravityGlide.GravityScale : GravityGlide.DefaultScale) : 1f) * dt;

            // Move and find the ground under the feet.
            Vector3 from = position;
            position += velocity * dt;
            if (laneStart.HasValue && laneEnd.HasValue)
            {
                Vector3 lane = laneEnd.Value - laneStart.Value;
                float t = Mathf.Clamp01(Vector3.Dot(position - laneStart.Value, lane) / Mathf.Max(0.0001f, lane.sqrMagnitude));
                Vector3 onLane = laneStart.Value + lane * t;
                position.x = onLane.x;
            }
            PushOutOfWalls(ref position, ref velocity);
            bool wasGrounded = OnSolidGround;
            OnSolidGround = OnEmber = false;
            standingOn = null;
            float probe = Mathf.Max(SurfaceMotion.Snap, -velocity.y * dt) + Skin;
            // A steep surface is footing only when the surface rules take the landing.
            if (velocity.y <= 0.01f && Ground(position, probe, out RaycastHit hit)
                && (hit.normal.y >= (wasGrounded ? SurfaceMotion.GripExit : SurfaceMotion.GripEnter)
                    || SurfaceLandingRules.Accepts(tuning, BodyRotation, hit.normal, velocity.normalized, Gliding)))
            {
                if (hit.collider.GetComponent<Ember>() != null)
                {
                    // Standing on the ember: a jump from it counts as an ember jump.
                    OnEmber = true;
                    position.y = hit.point.y;
                    velocity.y = 0f;
                    airJumpsUsed = 0;
                }
                else
                {
                    OnSolidGround = true;
                    standingOn = hit.collider;
                    position.y = hit.point.y;
                    if (!wasGrounded) Land(velocity, hit.normal, ref velocity);
                    velocity.y = 0f;
                    airJumpsUsed = 0;
                    Air = Mathf.Min(tuning.AirtimeCapacity, Air + dt * tuning.AirtimeCapacity);
                }
            }
            if (!OnSolidGround && wasFlying && !FreestyleFlight) BodyRotation = Quaternion.identity;

            SkyFlight.Advance(from, position);
            Velocity = velocity;
            transform.position = position;
        }

        // The nearest surface under the feet within `reach`, not this body nor another wizard.
        bool Ground(Vector3 feet, float reach, out RaycastHit ground)
        {
            ground = default;
            float best = float.PositiveInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(feet + Vector3.up * 0.5f, Vector3.down, 0.5f + reach, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.collider.GetComponentInParent<WizardMotor>() != null) continue;
                if (h.distance < best) { best = h.distance; ground = h; }
            }
            return best < float.PositiveInfinity;
        }

        // Walls and other solid things push the body back out; moving into them stops.
        void PushOutOfWalls(ref Vector3 position, ref Vector3 velocity)
        {
            if (body == null || !body.enabled) return;
            float radius = body.radius;
            Vector3 low = position + Vector3.up * (radius + SurfaceMotion.Snap), high = position + Vector3.up * (Height - radius);
            foreach (Collider other in Physics.OverlapCapsule(low, high, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                if (other == null || other == body || other.transform.IsChildOf(transform) || other.GetComponent<Ember>() != null) continue;
                if (!Physics.ComputePenetration(body, position, transform.rotation, other, other.transform.position, other.transform.rotation,
                    out Vector3 direction, out float distance)) continue;
                position += direction * distance;
                float into = Vector3.Dot(velocity, direction);
                if (into < 0f) velocity -= direction * into;
            }
        }

        void Land(Vector3 velocity, Vector3 normal, ref Vector3 kept)
        {
            if (!FreestyleFlight && !tuning.freestyle) return;
            LastLanding = FreestyleLanding.Evaluate(BodyRotation, angularVelocity, velocity, normal, Vector3.zero);
            FreestyleLandings++;
            landingRecovery = LastLanding.recovery;
            kept = new Vector3(velocity.x, 0f, velocity.z) * LastLanding.speedRetention;
            FreestyleFlight = false;
            BodyRotation = Quaternion.identity;
            angularVelocity = Vector3.zero;
        }

        void UpdateTackle(bool control, float dt)
        {
            if (!control || TackleRecoveryRemaining > 0f)
            {
                TackleCharging = false;
                TackleCharge = 0f;
                if (control && input.TackleHeld) TackleFeedback = PushFeedbackKind.Recovering;
                return;
            }
            if (input.TackleHeld && !input.TackleSuppressed)
            {
                TackleCharging = true;
                TackleCharge = Mathf.Min(1f, TackleCharge + dt / TackleChargeTime);
                TackleFeedback = TackleCharge >= 1f ? PushFeedbackKind.Armed : PushFeedbackKind.Charging;
                return;
            }
            if (!TackleCharging) return;
            TackleCharging = false;
            if (TackleCharge < 1f) { TackleCharge = 0f; TackleFeedback = PushFeedbackKind.Feint; return; }
            TackleCharge = 0f;
            WizardMotor target = NearestOpponent(TackleRange * 2f);
            TackleDirection = target != null
                ? Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up).normalized
                : transform.forward;
            lungeUntil = Time.time + 0.2f;
            lastTackle = Time.time;
            tackleReadyAt = Time.time + TackleCooldown;
            TackleEvent++;
            TackleFeedback = PushFeedbackKind.Lunge;
            if (target != null && Vector3.Distance(target.transform.position, transform.position) <= TackleRange + 1f)
            {
                target.Knock(TackleDirection * 8f + Vector3.up * 3f, 1.2f);
                TackleFeedback = PushFeedbackKind.Hit;
                world?.Trials?.RegisterShove(this, target);
            }
        }

        WizardMotor NearestOpponent(float range)
        {
            if (world == null) return null;
            WizardMotor best = null;
            float bestDistance = range;
            int team = world.TeamOf(this);
            foreach (WizardMotor other in world.Wizards)
            {
                if (other == null || other == this || other.Parked || world.TeamOf(other) == team) continue;
                float d = Vector3.Distance(other.transform.position, transform.position);
                if (d < bestDistance) { bestDistance = d; best = other; }
            }
            return best;
        }

        // This body's state as the network carries it.
        public NetworkMotorState CaptureNetworkState() => new NetworkMotorState
        {
            position = transform.position,
            rotation = transform.rotation,
            velocity = Velocity,
            parked = (byte)(Parked ? 1 : 0),
            energy = ember != null ? ember.EnergyOf(this) : 0f,
            air = Air,
            downed = DownedRemaining,
            heat = ContactHeat,
            injury = InjuryRemaining,
            landingRecovery = landingRecovery,
            shoveAgo = Time.time - lastTackle,
            stagger = staggerRemaining,
            tackleDirection = TackleDirection,
            tacklePhase = TackleCharging ? 1 : TackleLunging ? 2 : TackleRecoveryRemaining > 0f ? 3 : 0,
            guardHits = ember != null ? ember.GuardHitsRemaining(this) : 0,
        };

        // A replica body takes the host's state.
        public void ApplyNetworkState(NetworkMotorState state)
        {
            transform.SetPositionAndRotation(state.position, state.rotation);
            Velocity = state.velocity;
            Air = state.air;
            ContactHeat = state.heat;
            InjuryRemaining = state.injury;
            DownedRemaining = state.downed;
            staggerRemaining = state.stagger;
            landingRecovery = state.landingRecovery;
            lastTackle = Time.time - state.shoveAgo;
            TackleDirection = state.tackleDirection;
            TackleCharging = state.tacklePhase == 1;
            if (state.tacklePhase == 2 && !TackleLunging) lungeUntil = Time.time + 0.2f;
            bool parked = state.parked != 0;
            if (parked != Parked)
            {
                Parked = parked;
                foreach (Collider c in GetComponents<Collider>()) c.enabled = !parked;
            }
            if (ember != null) ember.ApplyNetworkEnergy(this, state);
        }

        // Burnt by a too-hot ember: the injury wears off over time.
        public void Burn(float seconds) { InjuryRemaining = Mathf.Max(InjuryRemaining, seconds); }

        // Knocked down: thrown by the impulse and out of control for a while.
        public void Knock(Vector3 impulse, float seconds)
        {
            if (Immovable) return;
            Velocity += impulse;
            OnSolidGround = false;
            DownedRemaining = Mathf.Max(DownedRemaining, seconds);
            staggerRemaining = Mathf.Max(staggerRemaining, seconds + 0.3f);
        }
    }
}
