using UnityEngine;

namespace Torrinex
{
    public enum TravelingHoopQuality { Still, Drifting, Travelling }

    /// The physics and rules of a match. The public fields are the published configuration: the
    /// game reads and writes them by name (GameConfiguration.Capture/Apply), so their names are the
    /// schema's. The properties derive the scheme's rules from them.
    [CreateAssetMenu(menuName = "Torrinex/Magic Tuning")]
    public class MagicTuning : ScriptableObject
    {
        // ---- the scheme ----
        public string rulesetName = "Stakes";
        public bool stakes = true;
        public bool freestyle;
        public bool impulse;
        public bool hearth;
        public bool intercept;
        public bool purist;

        // ---- motion ----
        public float gravity = 24f;
        public float moveSpeed = 9f;
        public float sprintSpeedMultiplier = 1.45f;
        public float sprintCost = 0.35f;
        public float jumpSpeed = 9.5f;
        public float airJumpSpeed = 8.5f;
        public float airJumps = 1f;
        public float dashSpeed = 18f;
        public float freestyleGravity = 18f;
        public float freestyleJumpSpeed = 10f;
        public float freestyleAirJumpSpeed = 9f;
        public float freestyleThrust = 22f;
        public float stakesRunSpeed = 10f;
        public float stakesRunAcceleration = 60f;
        public float stakesBrakeAcceleration = 80f;
        public float stakesTurnLimit = 720f;
        public bool stakesDash = true;
        public float stakesDashAcceleration = 120f;
        public float stakesDashDuration = 0.18f;
        public float stakesDashRecovery = 0.25f;
        public float stakesDashCooldown = 0.9f;
        public float stakesDashCost = 0.15f;
        public bool stakesStrike = true;
        public float stakesStrikeActive = 0.2f;
        public float stakesStrikeRecovery = 0.3f;
        public float stakesStrikeCooldown = 0.5f;
        public float stakesAcquireRange = 3.2f;
        public float stakesAcquireAngle = 70f;
        public float stakesStrikeReach = 2.6f;
        public float stakesBodyRadius = 0.45f;
        public float stakesBodyHeight = 1.8f;
        public float stakesHeatRelease = 0.6f;
        public float surfaceLandingAngle = 45f;
        public bool surfaceGlideLandings = true;
        public float surfaceGlideLandingAngle = 100f;

        // ---- the ember ----
        public float emberGravity = 14f;
        public float emberDrag = 0.15f;
        public float emberBounce = 0.55f;
        public float emberBounceSpeed = 2f;
        public float emberStaticFriction = 0.6f;
        public float emberDynamicFriction = 0.4f;
        public float maxEmberSpeed = 42f;
        public float releasedFallGravity = 18f;
        public float releaseAimHeight = 1.2f;
        // While the ember is held the stick's vertical axis aims the release height (at its own sensitivity).
        public bool releaseHeightAim = true;
        public float maximumSwingRadius = 14f;
        public float reelRate = 6f;
        public float reelMinRadius = 1.5f;
        public float reelPressureStart = 0.6f;
        public float forceAnchorHeight = 1.3f;
        public float momentumTransferGain = 0.5f;
        public float pullAttraction = 60f;
        public float pushRepulsion = 70f;
        public float castRadius = 16f;
        public float maxBraking = 60f;
        public float throwSpeed = 24f;

        // ---- heat and impulse ----
        public float heatAmbient = 0.05f;
        public float heatBraceCost = 0.2f;
        public float heatBrakeRate = 0.25f;
        public float heatBurnCooldown = 1.5f;
        public float heatGripThreshold = 0.85f;
        public float heatHoldRate = 0.12f;
        public float heatLooseCool = 0.3f;
        public float burnInjuryDuration = 1.5f;
        public float impulsePush = 16f;
        public float impulseRefillTime = 2.5f;
        public float impulseReserve = 3f;

        // ---- duel rules ----
        public float duelMatchSeconds = 180f;
        public float duelCeilingHeight = 24f;
        public float duelHoopDiameter = 5f;
        public float duelGoalResetDelay = 3.5f;
        public bool duelHalfCourt;
        public bool duelHitScores;
        public float duelMinimumThrowDistance = 4f;
        public bool duelExclusivePossession = true;
        public bool duelCatchRequiresBrake;
        public float duelCatchMaxSpeed = 30f;
        public bool duelDeflectEnabled = true;
        public float duelLooseCatchRange = 2.2f;
        public float duelRecatchDelay = 0.5f;
        public bool duelStealByTouch = true;
        public float duelProtectRadius = 1.2f;
        public float duelChallengeCost = 0.25f;
        public float duelHoldLimit = 6f;
        public bool duelSpatialEnergy;
        public bool duelMidfieldPads;
        public float duelWellAmount = 0.5f;
        public float duelWellRespawn = 8f;
        public float duelPadAmount = 0.25f;
        public float duelPadRespawn = 5f;
        public float duelTouchHeight = 2.5f;
        public float wardRadius = 4f;
        public float goalReplayExtraLead = 0.5f;
        public float partyInviteSeconds = 30f;
        public TravelingHoopQuality travelingHoopQuality;
        public int travelingHoopDirection;

        // ---- progression ----
        // The wizard's earned stats (0..1) and how fast each is earned (percent of normal).
        public bool progressionScaling = true;
        public float concentration;
        public float airtimeMastery;
        public float fireResistance;
        public float heightLevel = 100f, movementLevel = 100f, manaLevel = 100f;

        public void setHeightLevel(float v) { heightLevel = Mathf.Clamp(v, 0f, 100f); }
        public void setMovementLevel(float v) { movementLevel = Mathf.Clamp(v, 0f, 100f); }
        public void setManaLevel(float v) { manaLevel = Mathf.Clamp(v, 0f, 100f); }
        public void cycleMovingHoopDirection(bool forward) { travelingHoopDirection = (travelingHoopDirection + (forward ? 1 : 2)) % 3; }

        // ---- the scheme's rules ----
        public bool StakesControls => stakes;
        public bool ImpulsePull => impulse;
        public bool GoalWard => stakes || hearth;
        public bool HeatResource => hearth || stakes;
        public bool StakesHeat => stakes;
        public bool StakesCarryGoals => stakes;
        public bool StakesNoMinimumDistance => stakes;
        public bool StakesCone => stakes;
        public bool StakesBody => stakes;
        public bool StakesStrike => stakes && stakesStrike;
        public bool StakesDash => stakes && stakesDash;
        public bool StakesMomentum => stakes;
        public bool StakesReference => stakes && !progressionScaling;
        public int CurrentStakesStage => stakes ? 1 : 0;
        public bool TugOfWar => !duelExclusivePossession;
        public bool Reel => freestyle || stakes;
        public bool SurfaceLandings => freestyle || stakes;
        // A catch needs the ember slow enough relative to the hand.
        public bool CatchWindow => duelCatchMaxSpeed > 0f;
        public float CatchRadius => stakes ? stakesAcquireRange : duelLooseCatchRange;
        public float ConcentrationCapacity => progressionScaling ? 1f + 0.5f * Mathf.Clamp01(concentration) : 1.5f;
        public float AirtimeCapacity => 2f * (progressionScaling ? 1f + 0.5f * Mathf.Clamp01(airtimeMastery) : 1.5f);
        public float HeatAllowance => progressionScaling ? 1f + 0.5f * Mathf.Clamp01(fireResistance) : 1.5f;
        public float Gravity => freestyle ? freestyleGravity : gravity;
        public float JumpSpeed => freestyle ? freestyleJumpSpeed : jumpSpeed;
        public float AirJumpSpeed => freestyle ? freestyleAirJumpSpeed : airJumpSpeed;
        public float RunSpeed => stakes ? stakesRunSpeed : moveSpeed;
    }
}
