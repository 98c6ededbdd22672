using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// The ember (the ball) and the casting upon it. Each seat's wizard casts through its own
    /// SyriNorer: pulling draws the ember to the hand (MagicForces), close enough it is caught and
    /// held, letting go throws it, braking stops it, and a strike knocks it away. Possession is
    /// exclusive under the duel rules, with a hold limit and a re-catch delay. Every touch is
    /// logged for saves and assists.
    public class Ember : MonoBehaviour
    {
        public Courtyard world;
        public MagicTuning tuning;
        // The primary caster (the seat whose ember this is in the commons, seat 0 in a match).
        public WizardMotor wizard;
        public WizardInput input;
        public Transform visual;
        public Light glow;
        public TrailRenderer trail;
        public bool NetworkReplica { get; set; }

        public Rigidbody Body { get; private set; }
        public float Radius { get; private set; } = 0.35f;
        public float VisualScale => visual != null ? visual.localScale.x : 1f;
        public Vector3 Velocity => Body.linearVelocity;
        public float Speed => Body.linearVelocity.magnitude;

        public event Action<WizardMotor, ImpulseAction, Vector3> ImpulseApplied;

        // ---- casters ----
        readonly Dictionary<WizardMotor, SyriNorer> casters = new Dictionary<WizardMotor, SyriNorer>();
        // The other seats' casters, in seat order (the primary caster's state is the ember's own).
        public IReadOnlyList<SyriNorer> Casters
        {
            get
            {
                Refresh();
                var others = new List<SyriNorer>();
                if (world != null)
                    foreach (WizardMotor w in world.Wizards)
                        if (w != null && w != wizard && casters.TryGetValue(w, out SyriNorer c)) others.Add(c);
                return others;
            }
        }
        public SyriNorer CasterOf(WizardMotor who)
        {
            if (who == null) return null;
            Refresh();
            return casters.TryGetValue(who, out SyriNorer caster) ? caster : null;
        }
        SyriNorer Primary => CasterOf(wizard);

        // Every seat's wizard casts on the shared ember; a personal ember answers its wizard only.
        void Refresh()
        {
            if (world == null) return;
            foreach (WizardMotor w in world.Wizards)
                if (w != null && !casters.ContainsKey(w) && (!world.PersonalCommons || w == wizard))
                    casters[w] = new SyriNorer(this, w);
        }
        public void RemoveTutorialCaster(WizardMotor who) { if (who != null) casters.Remove(who); }

        // ---- possession ----
        public WizardMotor Owner { get; private set; }
        public WizardMotor LastThrower { get; private set; }
        public bool Held => Owner != null && Owner == wizard;
        public bool AnyOtherHeld => Owner != null && Owner != wizard;
        public bool PossessionRules => tuning.duelExclusivePossession;
        public bool TimedCatches => tuning.duelCatchRequiresBrake;
        public int TimedCatchesMade { get; private set; }
        public bool CatchWindow => tuning.CatchWindow;
        float heldSince;
        public float HoldRemaining => Owner == null || tuning.duelHoldLimit <= 0f ? 0f : Mathf.Max(0f, tuning.duelHoldLimit - (Time.time - heldSince));
        public bool ClockExpiredFor(WizardMotor who) => Owner == who && who != null && tuning.duelHoldLimit > 0f && HoldRemaining <= 0f;
        public bool Exposed => Owner != null && tuning.duelStealByTouch && NearestRival(Owner, tuning.duelProtectRadius) != null;
        public float TouchDistance(WizardMotor who) => who == null ? float.PositiveInfinity : Vector3.Distance(Body.position, who.ForceAnchor);
        public float RelativeSpeed(WizardMotor who) => who == null ? 0f : (Body.linearVelocity - who.Velocity).magnitude;
        public bool InAcquisition(WizardMotor who) => TouchDistance(who) <= tuning.CatchRadius && InBodyCone(who);
        public bool InBodyCone(WizardMotor who) => !tuning.StakesCone || InBodyCone(who, tuning.stakesAcquireAngle);
        public bool InBodyCone(WizardMotor who, float angle)
        {
            if (who == null) return false;
            Vector3 to = Vector3.ProjectOnPlane(Body.position - who.transform.position, Vector3.up);
            return to.sqrMagnitude < 0.25f || Vector3.Angle(who.transform.forward, to) <= angle;
        }
        public bool InStrikeZone(WizardMotor who) => who != null && TouchDistance(who) <= tuning.stakesStrikeReach;
        public float CatchLockRemaining(WizardMotor who) => CasterOf(who)?.LockRemaining ?? 0f;
        public float LockoutRemaining(WizardMotor who) => Mathf.Max(CatchLockRemaining(who), HandBurnRemaining(who));
        public bool CanCatch(WizardMotor who) =>
            who != null && !who.Downed && CatchLockRemaining(who) <= 0f && HandBurnRemaining(who) <= 0f && !TooHotToHold
            && (Owner == null || Owner != who && tuning.duelStealByTouch && !ProtectedFrom(who))
            && (!CatchWindow || RelativeSpeed(who) <= tuning.duelCatchMaxSpeed);
        bool ProtectedFrom(WizardMotor who) => Owner != null && tuning.duelProtectRadius > 0f
            && Vector3.Distance(who.transform.position, Owner.transform.position) > tuning.duelProtectRadius;
        // A pull pressed while the tutorial held time still counts when time resumes: in reach, it catches.
        public void PressedWhileStill(WizardMotor who)
        {
            if (Owner == null && InAcquisition(who) && CanCatch(who)) Catch(who);
        }
        public bool GrabHintAvailable(WizardMotor who) => who != null && Owner == null && InAcquisition(who) && CanCatch(who);

        // The holder gets credit for the ember's travel (a carried goal).
        public void CreditCarrier() { if (Owner != null) LastThrower = Owner; }

        // ---- throwing and striking ----
        public Vector3 LastReleasePoint { get; private set; }
        public Vector3 ReleaseWizardPosition { get; private set; }
        public float ReleaseHeightAim => tuning.releaseAimHeight;
        public Vector3 ReleasePreview => wizard != null ? ReleaseVelocity(wizard) : Vector3.zero;
        public int StrikeHits { get; private set; }
        public int Strikes { get; private set; }
        public int CatchWhiffs { get; private set; }
        public int HoldSnaps { get; private set; }
        public bool StrikeLive(WizardMotor who) => CasterOf(who) is SyriNorer c && c.StrikeUntil > Time.time;
        // After a swing: the recovery, then the cooldown until the next swing.
        public float StrikeRecoveryRemaining(WizardMotor who) =>
            CasterOf(who) is SyriNorer c ? Mathf.Max(0f, c.StrikeUntil + tuning.stakesStrikeRecovery - Time.time) : 0f;
        public float StrikeReadyIn(WizardMotor who) => CasterOf(who) is SyriNorer c ? Mathf.Max(0f, c.StrikeReadyAt - Time.time) : 0f;
        public Vector3 LastStrikeHeldAxis { get; private set; }
        public uint StrikeEventOf(WizardMotor who) => CasterOf(who)?.StrikeEvent ?? 0u;
        public StrikeFeedback StrikeCueOf(WizardMotor who) => CasterOf(who)?.StrikeCue ?? StrikeFeedback.None;
        public int GuardHitsRemaining(WizardMotor who) => CasterOf(who)?.GuardHits ?? 0;
        // Visual reactions: a punch swells the ember, a twang shivers it along a direction.
        float punch, twang;
        Vector3 twangAxis = Vector3.up;
        public void Punch(float amount) { punch = Mathf.Max(punch, Mathf.Clamp01(amount)); }
        public void Twang(Vector3 direction, float amount)
        {
            twang = Mathf.Max(twang, Mathf.Clamp01(amount));
            if (direction.sqrMagnitude > 0.0001f) twangAxis = direction.normalized;
        }
        const float StrikeSpeed = 26f;

        // A throw's tangent raised by the camera's casting elevation (degrees).
        public static Vector3 ElevateRelease(Vector3 tangent, float elevation)
        {
            Vector3 flat = Vector3.ProjectOnPlane(tangent, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f) return tangent;
            Vector3 axis = Vector3.Cross(Vector3.up, flat.normalized);
            return Quaternion.AngleAxis(-elevation, axis) * flat.normalized * tangent.magnitude;
        }

        Vector3 ReleaseVelocity(WizardMotor who)
        {
            float elevation = who.view != null ? who.view.CastingElevation : 10f;
            return ElevateRelease(who.CastingDirection * tuning.throwSpeed, elevation) + who.Velocity * tuning.momentumTransferGain;
        }

        public Vector3 PredictedStrikeVelocity(WizardMotor who)
        {
            if (who == null) return Vector3.zero;
            Vector3 away = Body.position - who.ForceAnchor;
            Vector3 dir = (who.CastingDirection + away.normalized).normalized;
            return dir * StrikeSpeed + Vector3.up * 4f;
        }

        public bool TryStrikePreview(WizardMotor who, out Vector3 velocity)
        {
            velocity = InStrikeZone(who) ? PredictedStrikeVelocity(who) : Vector3.zero;
            return InStrikeZone(who);
        }

        // ---- forces ----
        public bool Braking => Primary != null && Primary.Braking;
        public bool Freezing => Braking && Speed < 0.5f;
        public bool ImpulsePull => tuning.ImpulsePull;
        // A caster's pull engaging (true) or letting go (false), and a push's change of velocity.
        public event Action<WizardMotor, bool> PullPressed;
        public event Action<WizardMotor, Vector3> Pushed;
        internal void RaisePull(WizardMotor who, bool engaged) => PullPressed?.Invoke(who, engaged);
        public float Reserve(WizardMotor who) => CasterOf(who)?.Energy ?? 0f;

        // ---- energy and heat ----
        public bool InfiniteEnergy { get; set; }
        public bool HeatResource => tuning.HeatResource;
        public float Heat { get; private set; }
        // The heat the ember carries for everyone, in the units the release threshold uses.
        public float SharedHeat => HeatOn ? Heat * tuning.stakesHeatRelease : 0f;
        public bool SharedHeatOff { get; set; }
        bool HeatOn => HeatResource && !SharedHeatOff;
        public bool TooHotToHold => HeatOn && Heat >= tuning.heatGripThreshold;
        public float EnergyOf(WizardMotor who) => CasterOf(who)?.Energy ?? 0f;
        public void SpendEnergy(float amount) => SpendEnergyOf(wizard, amount);
        public void SpendEnergyOf(WizardMotor who, float amount)
        {
            SyriNorer caster = CasterOf(who);
            if (caster != null && !InfiniteEnergy) caster.Energy = Mathf.Max(0f, caster.Energy - amount);
        }
        public void GiveEnergy(WizardMotor who, float amount)
        {
            SyriNorer caster = CasterOf(who);
            if (caster != null) caster.Energy = Mathf.Min(tuning.ConcentrationCapacity, caster.Energy + amount);
        }
        // The ember in a snapshot: where it is, who holds it (a seat, or -1), its state flags.
        const int SuspendedFlag = 1, FrozenFlag = 2;
        public NetworkEmberState CaptureNetworkState() => new NetworkEmberState
        {
            position = Body.position,
            velocity = Body.linearVelocity,
            owner = world != null ? world.SeatOf(Owner) : -1,
            flags = (Suspended ? SuspendedFlag : 0) | (Freezing ? FrozenFlag : 0),
            challenges = HoldSnaps,
        };

        public void ApplyNetworkState(NetworkEmberState state)
        {
            Body.position = state.position;
            transform.position = state.position;
            Body.linearVelocity = state.velocity;
            WizardMotor owner = world != null ? world.Seat(state.owner) : null;
            if (owner != Owner)
            {
                if (owner != null) { LastThrower = null; heldSince = Time.time; }
                else if (Owner != null) LastThrower = Owner;
                Owner = owner;
            }
            Suspended = (state.flags & SuspendedFlag) != 0;
            HoldSnaps = state.challenges;
        }

        internal void ApplyNetworkEnergy(WizardMotor who, NetworkMotorState state) => ApplyState(who, state);

        // A wizard's casting state from the network (the host's word on energy and guard).
        void ApplyState(WizardMotor who, NetworkMotorState state)
        {
            SyriNorer caster = CasterOf(who);
            if (caster == null) return;
            caster.Energy = Mathf.Clamp(state.energy, 0f, tuning.ConcentrationCapacity);
            caster.GuardHits = state.guardHits;
        }

        public void RestoreConcentration()
        {
            Refresh();
            foreach (SyriNorer caster in casters.Values) caster.Energy = tuning.ConcentrationCapacity;
        }
        public float HandBurnRemaining(WizardMotor who) => CasterOf(who)?.BurnRemaining ?? 0f;
        public void Cool() { Heat = 0f; }
        // A drill starts with the ember already this hot.
        public void WarmForDrill(float heat) { Heat = Mathf.Clamp01(heat); }

        // ---- placement ----
        public bool Suspended { get; private set; }
        public void Suspend() { Suspended = true; Body.linearVelocity = Vector3.zero; }
        public void EndSuspension() { Suspended = false; }

        public void Teleport(Vector3 position, Vector3 velocity)
        {
            Drop(false);
            Body.position = position;
            transform.position = position;
            Body.linearVelocity = velocity;
            Heat = 0f;
            if (world != null && world.Trials != null) world.Trials.EmberRepositioned(position);
        }

        // Brings the ember back to the caster's hand, or the court's centre.
        public void Recall(bool toHand, bool stopped)
        {
            Vector3 spot = toHand && wizard != null ? wizard.ForceAnchor + wizard.transform.forward
                : TrialChamber.Origin + Vector3.up * 1.5f;
            Teleport(spot, stopped ? Vector3.zero : Body.linearVelocity);
        }

        // ---- the log ----
        readonly List<EmberTouch> touches = new List<EmberTouch>();
        public event Action<string> Reported;
        public string LastReport { get; private set; }
        public void Report(string cue) { LastReport = cue; Reported?.Invoke(cue); }
        public void TakeTouches(List<EmberTouch> into) { into.AddRange(touches); touches.Clear(); }
        void Touch(WizardMotor who)
        {
            touches.Add(new EmberTouch { who = who, owner = Owner, thrower = LastThrower, position = Body.position, velocity = Body.linearVelocity });
        }

        void Awake()
        {
            Body = gameObject.TryGetComponent(out Rigidbody rb) ? rb : gameObject.AddComponent<Rigidbody>();
            Body.useGravity = false;
            Body.mass = 0.5f;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            var sphere = gameObject.TryGetComponent(out SphereCollider sc) ? sc : gameObject.AddComponent<SphereCollider>();
            sphere.radius = Radius;
            visual = transform.childCount > 0 ? transform.GetChild(0) : null;
            if (visual != null) visual.localScale = Vector3.one * Radius * 2f;
            glow = new GameObject("Ember glow").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            glow.color = new Color(1f, 0.55f, 0.2f);
            glow.range = 6f;
            gameObject.AddComponent<EmberTethers>().ember = this;
            gameObject.AddComponent<EmberControlParticles>().ember = this;
        }

        void Start()
        {
            var surface = new PhysicsMaterial("Ember")
            {
                bounciness = tuning.emberBounce,
                staticFriction = tuning.emberStaticFriction,
                dynamicFriction = tuning.emberDynamicFriction,
            };
            GetComponent<Collider>().sharedMaterial = surface;
            RestoreConcentration();
        }

        void FixedUpdate()
        {
            // A replica takes the host's snapshots; the host and offline play step here.
            if (NetworkReplica || tuning == null) return;
            Step(Time.fixedDeltaTime);
        }

        public void Step(float dt)
        {
            Refresh();
            UpdateVisual(dt);
            Heat = HeatOn ? Mathf.Clamp01(Heat + (Owner != null ? tuning.heatHoldRate : -tuning.heatLooseCool) * dt) : 0f;
            foreach (SyriNorer caster in casters.Values) caster.Step(dt);
            if (Owner != null)
            {
                if (TooHotToHold)
                {
                    // Too hot: the hand lets go and stays burnt a while.
                    CasterOf(Owner)?.Burn(tuning.heatBurnCooldown);
                    InjureHand(Owner);
                    if (world != null && world.Trials != null) world.Trials.RegisterHeatDrop(Owner);
                }
                if (Owner.Downed || ClockExpiredFor(Owner) || TooHotToHold || Owner.Parked) Release(Owner, false);
                else
                {
                    Vector3 hand = Owner.ForceAnchor + Owner.transform.forward * 0.6f;
                    Body.linearVelocity = (hand - Body.position) / Mathf.Max(dt, 0.0001f);
                    return;
                }
            }
            if (Suspended) { Body.linearVelocity = Vector3.zero; return; }
            Vector3 v = Body.linearVelocity;
            float gravity = LastThrower != null && v.y < 0f ? tuning.releasedFallGravity : tuning.emberGravity;
            v += Vector3.down * gravity * dt;
            v *= Mathf.Max(0f, 1f - tuning.emberDrag * dt);
            Body.linearVelocity = Vector3.ClampMagnitude(v, tuning.maxEmberSpeed);
        }

        void UpdateVisual(float dt)
        {
            punch = Mathf.Max(0f, punch - dt * 4f);
            twang = Mathf.Max(0f, twang - dt * 3f);
            if (visual == null) return;
            float shiver = twang * 0.15f * Mathf.Sin(Time.time * 60f);
            Vector3 scale = Vector3.one * (Radius * 2f * (1f + 0.25f * punch));
            visual.localScale = scale + twangAxis * (shiver * Radius * 2f);
        }

        // ---- what a caster does to the ember ----
        internal void Cast(SyriNorer caster, float dt)
        {
            WizardMotor who = caster.Wizard;
            Vector3 hand = who.ForceAnchor;
            if (Owner == who)
            {
                if (!caster.Pulling) Release(who, true);
                return;
            }
            if (caster.Braking && Owner == null && caster.Energy > 0f)
            {
                Vector3 brake = MagicForces.Brake(Body.linearVelocity, tuning.emberGravity, tuning.maxBraking, dt);
                Body.AddForce(brake * Body.mass);
                SpendEnergyOf(who, tuning.heatBrakeRate * dt);
                ImpulseApplied?.Invoke(who, ImpulseAction.Brake, brake);
            }
            if (!caster.Pulling || caster.Energy <= 0f) return;
            if (InAcquisition(who))
            {
                if (CanCatch(who)) { Catch(who); return; }
                if (!caster.Whiffed) { caster.Whiffed = true; CatchWhiffs++; }
            }
            else caster.Whiffed = false;
            if (Owner != null) return;
            Vector3 force = MagicForces.Evaluate(Body.position, hand, 1f, 0f, tuning.pullAttraction, tuning.pushRepulsion, tuning.castRadius);
            if (force == Vector3.zero) return;
            Body.AddForce(force * Body.mass);
            SpendEnergyOf(who, 0.15f * dt);
            ImpulseApplied?.Invoke(who, ImpulseAction.Pull, force);
        }

        void Catch(WizardMotor who)
        {
            WizardMotor previous = Owner;
            if (previous != null && previous != who) CasterOf(previous)?.Lock(tuning.duelRecatchDelay);
            Touch(who);
            Owner = who;
            // A touch ends the kickoff float.
            Suspended = false;
            if (world != null && world.Trials != null)
            {
                if (previous != null && previous != who) world.Trials.RegisterSteal(who, previous);
                else world.Trials.RegisterCatch(who);
            }
            heldSince = Time.time;
            if (TimedCatches && CasterOf(who).Braking) TimedCatchesMade++;
        }

        void Release(WizardMotor who, bool thrown)
        {
            Touch(who);
            Owner = null;
            LastThrower = who;
            LastReleasePoint = Body.position;
            ReleaseWizardPosition = who.transform.position;
            CasterOf(who)?.Lock(tuning.duelRecatchDelay);
            if (thrown)
            {
                Vector3 before = Body.linearVelocity;
                Body.linearVelocity = Vector3.ClampMagnitude(ReleaseVelocity(who), tuning.maxEmberSpeed);
                ImpulseApplied?.Invoke(who, ImpulseAction.Push, Body.linearVelocity);
                Pushed?.Invoke(who, Body.linearVelocity - before);
            }
            if (world != null && world.Trials != null) world.Trials.RegisterStrike(who, false);
        }

        void InjureHand(WizardMotor who) => who.Burn(tuning.burnInjuryDuration / Mathf.Max(0.1f, tuning.HeatAllowance));

        void Drop(bool thrown) { if (Owner != null) { WizardMotor who = Owner; Owner = null; CasterOf(who)?.Lock(0f); } Suspended = false; }

        internal void Strike(SyriNorer caster)
        {
            WizardMotor who = caster.Wizard;
            if (tuning.stakes && !tuning.StakesStrike) return;
            caster.StrikeEvent++;
            if (Time.time < caster.StrikeReadyAt) { caster.StrikeCue = who.Downed ? StrikeFeedback.Recovering : StrikeFeedback.Cooldown; return; }
            caster.StrikeReadyAt = Time.time + tuning.stakesStrikeActive + tuning.stakesStrikeRecovery + tuning.stakesStrikeCooldown;
            caster.StrikeUntil = Time.time + tuning.stakesStrikeActive;
            Strikes++;
            if (!InStrikeZone(who)) { caster.StrikeCue = StrikeFeedback.Miss; world?.Trials?.RegisterWhiff(who, ""); return; }
            bool brokeHold = Owner != null && Owner != who;
            if (Owner == who) { caster.StrikeCue = StrikeFeedback.Nudge; return; }
            if (brokeHold && !tuning.duelDeflectEnabled) { caster.StrikeCue = StrikeFeedback.Held; LastStrikeHeldAxis = who.CastingDirection; return; }
            if (brokeHold) { WizardMotor holder = Owner; Drop(false); CasterOf(holder)?.Lock(tuning.duelRecatchDelay); HoldSnaps++; world?.Trials?.RegisterDeflect(who); }
            Touch(who);
            LastThrower = who;
            Suspended = false;
            Body.linearVelocity = PredictedStrikeVelocity(who);
            StrikeHits++;
            Punch(1f);
            caster.StrikeCue = StrikeFeedback.Hit;
            world?.Trials?.RegisterStrike(who, brokeHold);
        }

        WizardMotor NearestRival(WizardMotor of, float radius)
        {
            if (world == null) return null;
            foreach (WizardMotor w in world.Wizards)
                if (w != null && w != of && !w.Parked && world.TeamOf(w) != world.TeamOf(of)
                    && Vector3.Distance(w.transform.position, of.transform.position) <= radius) return w;
            return null;
        }

        void OnCollisionEnter(Collision collision)
        {
            if (world == null || world.Trials == null) return;
            world.Trials.Contact(collision);
            world.Trials.DuelFloorContact(collision);
        }
    }

    /// One wizard's casting on an ember: the pull, the brake, the strike, its concentration
    /// (energy) and its catch lock.
    public class SyriNorer
    {
        readonly Ember ember;
        public WizardMotor Wizard { get; }
        public float Energy { get; set; }
        public float LockRemaining { get; private set; }
        public float BurnRemaining { get; private set; }
        public bool Pulling { get; private set; }
        public bool Braking { get; private set; }
        public uint StrikeEvent { get; internal set; }
        public StrikeFeedback StrikeCue { get; internal set; }
        public int GuardHits { get; internal set; }
        internal float StrikeReadyAt, StrikeUntil;
        internal bool Whiffed;
        int strikeSeen;

        public SyriNorer(Ember ember, WizardMotor wizard)
        {
            this.ember = ember;
            Wizard = wizard;
            Energy = ember.tuning.ConcentrationCapacity;
            strikeSeen = wizard.input != null ? wizard.input.LocalStrikePressSequence : 0;
        }

        public bool Held => ember.Owner == Wizard;
        public void Lock(float seconds) { LockRemaining = Mathf.Max(LockRemaining, seconds); }
        internal void Burn(float seconds) { BurnRemaining = Mathf.Max(BurnRemaining, seconds); }
        public void Release() { Pulling = false; if (Held) ember.Cast(this, 0f); }

        internal void Step(float dt)
        {
            LockRemaining = Mathf.Max(0f, LockRemaining - dt);
            BurnRemaining = Mathf.Max(0f, BurnRemaining - dt);
            WizardInput input = Wizard.input;
            bool control = input != null && !input.Paused && !Wizard.Downed && !Wizard.Parked;
            bool was = Pulling;
            Pulling = control && input.Pull > 0.5f;
            if (Pulling != was) ember.RaisePull(Wizard, Pulling);
            Braking = control && input.Push > 0.5f;
            if (!Pulling && !Braking)
            {
                float refill = ember.tuning.ConcentrationCapacity / Mathf.Max(0.1f, ember.tuning.impulseRefillTime);
                Energy = Mathf.Min(ember.tuning.ConcentrationCapacity, Energy + refill * dt);
            }
            if (ember.InfiniteEnergy) Energy = ember.tuning.ConcentrationCapacity;
            if (input != null && input.LocalStrikePressSequence != strikeSeen)
            {
                strikeSeen = input.LocalStrikePressSequence;
                if (control) ember.Strike(this);
            }
            if (!ember.PossessionRules || ember.Owner == null || ember.Owner == Wizard || Pulling)
                if (control) ember.Cast(this, dt);
        }
    }

    /// A touch of the ember, for the save and assist rules.
    public struct EmberTouch
    {
        public WizardMotor who, owner, thrower;
        public Vector3 position, velocity;
    }
}
