using System;
using System.Collections.Generic;
using System.Linq;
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

        // A note for the next kept change (who asked for it), read once by Flush.
        public string NextSaveNote { get; set; }

        public PhysicsLab(Courtyard world) { this.world = world; live = this; }

        // ---- the rows: one per setting, numbered for the menus and the tuning inbox ----
        // A row reads and writes a MagicTuning field (its Freestyle twin while Freestyle is on);
        // the numbers are the rows' identities, so a row keeps its number when others come or go.
        sealed class Row
        {
            public int category;
            public string field, freestyleField, label, freestyleLabel, hint, unit;
            public float min, max, step;
        }

        static readonly string[] Categories =
        {
            "Running", "", "Jumping", "Throwing", "Reeling", "Ember Flight", "Bounce", "Dashing", "Hoops", "Holding",
            "Braking", "Duel Rules", "Surfaces", "Progression", "Catching", "Possession", "Heat", "Burns", "Wells",
            "Impulse", "Stakes Running", "Stakes Dash", "Stakes Strike", "Stakes Catch", "Stakes Body", "Stakes Heat"
        };
        static readonly Row[] rows = new Row[144];
        static PhysicsLab live;

        static void R(int index, int category, string field, string label, string unit, float min, float max, float step, string hint,
            string freestyleField = null, string freestyleLabel = null)
        {
            rows[index] = new Row
            {
                category = category, field = field, label = label, unit = unit, min = min, max = max, step = step, hint = hint,
                freestyleField = freestyleField, freestyleLabel = freestyleLabel
            };
        }

        static PhysicsLab()
        {
            R(0, 0, "moveSpeed", "Run Speed", " m/s", 1f, 30f, 0.5f, "how fast wizards run");
            R(1, 0, "sprintSpeedMultiplier", "Sprint Boost", "x", 1f, 3f, 0.05f, "how much faster a sprint runs");
            R(2, 0, "sprintCost", "Sprint Cost", "/s", 0f, 2f, 0.05f, "energy a sprint spends each second");
            R(3, 2, "gravity", "Gravity", " m/s²", 1f, 60f, 0.5f, "how strongly wizards fall", "freestyleGravity", "Freestyle Gravity");
            R(4, 2, "jumpSpeed", "Jump Speed", " m/s", 1f, 30f, 0.5f, "the speed of a jump", "freestyleJumpSpeed", "Freestyle Jump Speed");
            R(5, 2, "airJumpSpeed", "Air Jump Speed", " m/s", 0f, 30f, 0.5f, "the speed of a jump in the air", "freestyleAirJumpSpeed", "Freestyle Air Jump Speed");
            R(6, 2, "airJumps", "Air Jumps", "", 0f, 5f, 1f, "jumps a wizard has in the air");
            R(7, 7, "dashSpeed", "Dash Speed", " m/s", 0f, 60f, 1f, "the speed of a dash", "freestyleThrust", "Thrust");
            R(8, 12, "surfaceLandingAngle", "Landing Angle", "°", 0f, 90f, 1f, "the steepest surface a wizard lands on");
            R(9, 12, "surfaceGlideLandings", "Glide Landings", "", 0f, 1f, 1f, "whether a glide lands on steeper surfaces");
            R(10, 12, "surfaceGlideLandingAngle", "Glide Landing Angle", "°", 0f, 180f, 1f, "the steepest surface a glide lands on");
            R(11, 13, "progressionScaling", "Progression Scaling", "", 0f, 1f, 1f, "whether earned stats scale the wizard");
            R(12, 13, "concentration", "Concentration", "", 0f, 1f, 0.05f, "the earned energy capacity");
            R(13, 13, "heightLevel", "Height Earned", "%", 0f, 100f, 1f, "how fast height is earned");
            R(14, 13, "movementLevel", "Movement Earned", "%", 0f, 100f, 1f, "how fast movement is earned");
            R(15, 13, "manaLevel", "Mana Earned", "%", 0f, 100f, 1f, "how fast mana is earned");
            R(16, 13, "airtimeMastery", "Airtime Mastery", "", 0f, 1f, 0.05f, "the earned airtime capacity");
            R(17, 13, "fireResistance", "Fire Resistance", "", 0f, 1f, 0.05f, "the earned heat allowance");
            R(18, 5, "emberGravity", "Ember Gravity", " m/s²", 0f, 60f, 0.5f, "how strongly the ember falls");
            R(19, 5, "emberDrag", "Ember Drag", "", 0f, 2f, 0.01f, "how quickly the ember slows in the air");
            R(20, 5, "maxEmberSpeed", "Ember Top Speed", " m/s", 5f, 120f, 1f, "the fastest the ember flies");
            R(21, 5, "releasedFallGravity", "Released Fall", " m/s²", 0f, 60f, 0.5f, "how strongly a released ember falls");
            R(22, 6, "emberBounce", "Ember Bounce", "", 0f, 1f, 0.01f, "how much speed a bounce keeps");
            R(23, 6, "emberBounceSpeed", "Bounce Threshold", " m/s", 0f, 10f, 0.1f, "the slowest impact that bounces");
            R(24, 6, "emberStaticFriction", "Static Friction", "", 0f, 1f, 0.01f, "how the ember grips at rest");
            R(25, 6, "emberDynamicFriction", "Dynamic Friction", "", 0f, 1f, 0.01f, "how the ember grips while sliding");
            R(26, 3, "throwSpeed", "Throw Speed", " m/s", 1f, 80f, 0.5f, "the speed of a throw");
            R(27, 3, "releaseAimHeight", "Release Height", " m", 0f, 5f, 0.05f, "how high a release is aimed");
            R(28, 3, "releaseHeightAim", "Height Aim", "", 0f, 1f, 1f, "whether the stick aims the release height while holding");
            R(29, 4, "maximumSwingRadius", "Swing Radius", " m", 1f, 40f, 0.5f, "the longest tether");
            R(30, 4, "reelRate", "Reel Rate", " m/s", 0f, 30f, 0.5f, "how fast the tether reels in");
            R(31, 4, "reelMinRadius", "Shortest Reel", " m", 0f, 10f, 0.1f, "the shortest a reel pulls the tether");
            R(32, 4, "reelPressureStart", "Reel Pressure", "", 0f, 1f, 0.05f, "the pull at which reeling starts");
            R(33, 9, "forceAnchorHeight", "Hand Height", " m", 0f, 3f, 0.05f, "the height of the casting hand");
            R(34, 9, "momentumTransferGain", "Momentum Transfer", "", 0f, 2f, 0.05f, "how much of the wizard's motion the ember takes");
            R(35, 9, "pullAttraction", "Pull", " m/s²", 0f, 200f, 1f, "how strongly a pull draws the ember");
            R(36, 9, "pushRepulsion", "Push", " m/s²", 0f, 200f, 1f, "how strongly a push drives the ember");
            R(37, 9, "castRadius", "Cast Reach", " m", 1f, 60f, 0.5f, "how far a cast reaches");
            R(38, 10, "maxBraking", "Braking", " m/s²", 0f, 200f, 1f, "how strongly a brake stops the ember");
            R(39, 16, "heatAmbient", "Ambient Heat", "/s", 0f, 1f, 0.01f, "heat the ember gathers on its own");
            R(40, 16, "heatBraceCost", "Brace Heat", "", 0f, 1f, 0.01f, "heat a brace adds");
            R(41, 16, "heatBrakeRate", "Brake Heat", "/s", 0f, 2f, 0.01f, "energy a hot brake spends each second");
            R(42, 16, "heatGripThreshold", "Grip Limit", "", 0f, 1f, 0.01f, "the heat past which the ember cannot be held");
            R(43, 16, "heatHoldRate", "Holding Heat", "/s", 0f, 1f, 0.01f, "heat the ember gathers while held");
            R(44, 16, "heatLooseCool", "Cooling", "/s", 0f, 2f, 0.01f, "how fast a loose ember cools");
            R(45, 17, "heatBurnCooldown", "Burn Cooldown", " s", 0f, 10f, 0.1f, "how long a burnt hand cannot catch");
            R(46, 17, "burnInjuryDuration", "Burn Injury", " s", 0f, 10f, 0.1f, "how long a burn injures the hand");
            R(47, 19, "impulsePush", "Impulse", " m/s", 0f, 60f, 0.5f, "the speed an impulse gives the ember");
            R(48, 19, "impulseRefillTime", "Impulse Refill", " s", 0f, 10f, 0.1f, "how long an impulse takes to come back");
            R(49, 19, "impulseReserve", "Impulse Reserve", "", 1f, 10f, 1f, "impulses a wizard holds");
            R(50, 8, "duelMatchSeconds", "Match Length", " s", 30f, 1800f, 30f, "how long a match lasts");
            R(51, 8, "duelCeilingHeight", "Ceiling", " m", 5f, 80f, 1f, "the height of the arena's ceiling");
            R(52, 8, "duelHoopDiameter", "Hoop Size", " m", 1f, 12f, 0.1f, "the diameter of a hoop");
            R(53, 8, "duelGoalResetDelay", "Goal Reset", " s", 0f, 10f, 0.1f, "the pause after a goal");
            R(54, 8, "duelHalfCourt", "Half Court", "", 0f, 1f, 1f, "whether the match plays on half a court");
            R(55, 8, "duelHitScores", "Hits Score", "", 0f, 1f, 1f, "whether a hit on a wizard scores");
            R(56, 8, "duelMinimumThrowDistance", "Shortest Shot", " m", 0f, 20f, 0.5f, "the shortest throw that scores");
            R(57, 14, "duelCatchRequiresBrake", "Catch Needs Brake", "", 0f, 1f, 1f, "whether a catch needs a brake");
            R(58, 14, "duelCatchMaxSpeed", "Catch Speed", " m/s", 0f, 80f, 1f, "the fastest ember a hand catches");
            R(59, 14, "duelDeflectEnabled", "Deflections", "", 0f, 1f, 1f, "whether a wizard can deflect the ember");
            R(60, 14, "duelLooseCatchRange", "Catch Range", " m", 0f, 10f, 0.1f, "how near a loose ember must be to catch");
            R(61, 14, "duelRecatchDelay", "Recatch Delay", " s", 0f, 5f, 0.05f, "how long before a hand catches again");
            R(62, 15, "duelExclusivePossession", "Exclusive Possession", "", 0f, 1f, 1f, "whether one wizard holds the ember alone");
            R(63, 15, "duelStealByTouch", "Steal by Touch", "", 0f, 1f, 1f, "whether a touch steals the ember");
            R(64, 15, "duelProtectRadius", "Protect Radius", " m", 0f, 10f, 0.1f, "how near a rival must be to expose the holder");
            R(65, 15, "duelChallengeCost", "Challenge Cost", "", 0f, 1f, 0.01f, "energy a challenge spends");
            R(66, 15, "duelHoldLimit", "Hold Limit", " s", 0f, 30f, 0.5f, "how long the ember can be held (0: no limit)");
            R(67, 18, "duelSpatialEnergy", "Energy Wells", "", 0f, 1f, 1f, "whether energy comes from wells on the field");
            R(68, 18, "duelMidfieldPads", "Midfield Pads", "", 0f, 1f, 1f, "whether pads sit at midfield");
            R(69, 18, "duelWellAmount", "Well Amount", "", 0f, 1f, 0.01f, "energy a well gives");
            R(70, 18, "duelWellRespawn", "Well Respawn", " s", 0f, 60f, 0.5f, "how long a well takes to return");
            R(71, 18, "duelPadAmount", "Pad Amount", "", 0f, 1f, 0.01f, "energy a pad gives");
            R(72, 18, "duelPadRespawn", "Pad Respawn", " s", 0f, 60f, 0.5f, "how long a pad takes to return");
            R(73, 11, "duelTouchHeight", "Touch Height", " m", 0f, 10f, 0.1f, "how high a touch reaches");
            R(74, 11, "wardRadius", "Ward Radius", " m", 0f, 20f, 0.1f, "the size of a goal's ward");
            R(75, 20, "stakesRunSpeed", "Run Speed", " m/s", 1f, 30f, 0.5f, "how fast wizards run");
            R(76, 20, "stakesRunAcceleration", "Acceleration", " m/s²", 1f, 300f, 1f, "how quickly a run reaches speed");
            R(77, 20, "stakesBrakeAcceleration", "Stopping", " m/s²", 1f, 300f, 1f, "how quickly a run stops");
            R(78, 20, "stakesTurnLimit", "Turn Rate", "°/s", 30f, 2000f, 10f, "how fast a runner turns");
            R(79, 21, "stakesDash", "Dash", "", 0f, 1f, 1f, "whether wizards can dash");
            R(80, 21, "stakesDashAcceleration", "Dash Acceleration", " m/s²", 0f, 500f, 5f, "how hard a dash pushes");
            R(81, 11, "goalReplayExtraLead", "Replay Lead", " s", 0f, 5f, 0.1f, "extra time a goal replay shows before the shot");
            R(82, 21, "stakesDashDuration", "Dash Length", " s", 0f, 2f, 0.01f, "how long a dash pushes");
            R(83, 11, "partyInviteSeconds", "Invite Time", " s", 5f, 120f, 5f, "how long a party invitation stays open");
            R(84, 21, "stakesDashRecovery", "Dash Recovery", " s", 0f, 2f, 0.01f, "how long after a dash before control returns");
            R(85, 21, "stakesDashCooldown", "Dash Cooldown", " s", 0f, 10f, 0.05f, "how long before the next dash");
            R(86, 21, "stakesDashCost", "Dash Cost", "", 0f, 1f, 0.01f, "energy a dash spends");
            R(87, 22, "stakesStrike", "Strike", "", 0f, 1f, 1f, "whether wizards can strike");
            R(88, 22, "stakesStrikeActive", "Strike Window", " s", 0f, 2f, 0.01f, "how long a strike is live");
            R(89, 22, "stakesStrikeRecovery", "Strike Recovery", " s", 0f, 2f, 0.01f, "how long after a strike before control returns");
            R(90, 22, "stakesStrikeCooldown", "Strike Cooldown", " s", 0f, 10f, 0.05f, "how long before the next strike");
            R(91, 22, "stakesStrikeReach", "Strike Reach", " m", 0f, 10f, 0.1f, "how far a strike reaches");
            R(92, 23, "stakesAcquireRange", "Catch Range", " m", 0f, 10f, 0.1f, "how near the ember must be to catch");
            R(93, 23, "stakesAcquireAngle", "Catch Angle", "°", 0f, 180f, 1f, "how far off the facing a catch reaches");
            R(94, 24, "stakesBodyRadius", "Body Radius", " m", 0.1f, 2f, 0.01f, "the width of a wizard's body");
            R(95, 24, "stakesBodyHeight", "Body Height", " m", 0.5f, 4f, 0.05f, "the height of a wizard's body");
            R(96, 25, "stakesHeatRelease", "Heat Release", "", 0f, 1f, 0.01f, "the share of heat the ember carries for everyone");
            R(99, 8, "travelingHoopQuality", "Traveling Hoops", "", 0f, 2f, 1f, "whether hoops stand still, drift or travel");
            R(143, 8, "travelingHoopDirection", "Hoop Travel", "", 0f, 2f, 1f, "the way a traveling hoop moves");
            Labels = rows.Select(r => r?.label).ToArray();
            Minimum = rows.Select(r => r?.min ?? 0f).ToArray();
            Maximum = rows.Select(r => r?.max ?? 0f).ToArray();
            Step = rows.Select(r => r?.step ?? 0f).ToArray();
        }

        static Row At(int k) => k >= 0 && k < rows.Length ? rows[k] : null;
        static System.Reflection.FieldInfo Field(int k, bool freestyle)
        {
            Row row = At(k);
            if (row == null) return null;
            return typeof(MagicTuning).GetField(freestyle && row.freestyleField != null ? row.freestyleField : row.field);
        }

        // The base names (a Freestyle twin's name comes from Label).
        public static readonly string[] Labels;
        public static readonly float[] Minimum, Maximum, Step;
        public static string Label(int k, bool freestyle) => At(k) is Row r ? (freestyle && r.freestyleLabel != null ? r.freestyleLabel : r.label) : null;
        public static string Hint(int k, bool freestyle) => At(k)?.hint ?? "";
        public static string Unit(int k) => At(k)?.unit ?? "";
        public static string CategoryName(int category, bool freestyle) =>
            category == 7 && freestyle ? "Thrust" : category >= 0 && category < Categories.Length ? Categories[category] : "";
        public static IEnumerable<int> CategoryRows(int category, bool freestyle)
        {
            for (int k = 0; k < rows.Length; k++) if (rows[k] != null && rows[k].category == category) yield return k;
        }
        public static bool IsToggle(int k) => Field(k, false)?.FieldType == typeof(bool);
        public static float Get(int k) => live != null ? live.Value(k) : 0f;
        public static void SetToggle(int k, bool on) { if (live != null && IsToggle(k)) live.Set(k, on ? 1f : 0f); }
        public static string ToggleText(int k) => Get(k) != 0f ? "On" : "Off";
        public static string QualityName(TravelingHoopQuality quality) => quality.ToString();
        public static string TravelName(int direction) => direction switch { 0 => "Across", 1 => "Along", _ => "Around" };

        // A row's value in the world's tuning (a switch reads 1 or 0).
        public float Value(int k)
        {
            var field = Field(k, world.tuning.freestyle);
            return field == null ? 0f : Convert.ToSingle(field.GetValue(world.tuning));
        }

        // Sets a row, within its bounds; the change is kept (Flush) and a save note, if any, goes with it.
        public void Set(int k, float value)
        {
            var field = Field(k, world.tuning.freestyle);
            if (field == null) return;
            Row row = rows[k];
            value = Mathf.Clamp(value, row.min, row.max);
            object boxed = field.FieldType == typeof(bool) ? value != 0f
                : field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, Mathf.RoundToInt(value))
                : field.FieldType == typeof(int) ? Mathf.RoundToInt(value) : (object)value;
            field.SetValue(world.tuning, boxed);
            Changed = true;
        }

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
            if (!string.IsNullOrEmpty(NextSaveNote)) { PlayerPrefs.SetString(Key + ".Note", NextSaveNote); NextSaveNote = null; }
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

    /// The physics rows as the menu's pages reach them: a row's value, a slider's change, and a category opened.
    public sealed class PhysicsLabPage
    {
        readonly Courtyard world;
        public PhysicsLabPage(Courtyard world) { this.world = world; }

        public float Value(int k) => world.Physics.Value(k);

        // A slider's change; `record` first puts the settings as they were on the history.
        public void SetValue(int k, float value, bool record)
        {
            if (record) SettingsHistory.Record(world, PhysicsLab.Label(k, world.tuning.freestyle));
            world.Physics.Set(k, value);
        }

        public void Open(int category)
        {
            world.Physics.Page = category;
            world.Menu.Navigate(MenuPage.PhysicsValues, category);
        }
    }
}
