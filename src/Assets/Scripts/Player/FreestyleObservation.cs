/*
 * Flattens one side's view of a match into a fixed 193-float policy input. Encode writes, in a
 * fixed order, both wizards, the ember, the goals, the arena bounds and clearances, 26 geometry
 * rays, match timing and the previous actions. Every value goes through a Writer that clamps it
 * and tracks whether it is finite. Team turns side 1's vectors 180° about the vertical axis so
 * both sides see the field in the same frame, and Encode throws if the final width differs from
 * FeatureCount.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Torrinex
{
    // The canonical freestyle policy observation. It is fixed-width and
    // mirrors in both team orientations.
    public static partial class FreestyleObservation
    {
        public const string Schema = "freestyle-shared-v2";
        public const int FeatureCount = 193;
        public const int ContinuousCount = 7;
        public const int ButtonCount = 3;
        public const float DistanceScale = 40f;
        public const float SensorRange = 80f;
        public const float SoloEpisodeSeconds = 12f;
        public const float DuelEpisodeSeconds = 30f;

        public static readonly Vector3[] SensorDirections = Directions();
        /// <summary>
        /// Reused by every GeometryDistance call so rays do not allocate; its 256 entries bound how
        /// many hits one call can collect.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[256];
        private static readonly float[] clearances = new float[6];

        /// <summary>
        /// Builds 26 unit vectors toward the neighbours of a 3×3×3 grid, with y outermost and x
        /// innermost; the sensor features follow this order.
        /// </summary>
        private static Vector3[] Directions()
        {
            var directions = new Vector3[26];
            int count = 0;
            for (int y = -1; y <= 1; y++)
            for (int z = -1; z <= 1; z++)
            for (int x = -1; x <= 1; x++)
            {
                if (x == 0 && y == 0 && z == 0) continue;
                directions[count++] = new Vector3(x, y, z).normalized;
            }
            return directions;
        }

        /// <summary>
        /// Side 0 is returned unchanged. Side 1 negates x and z, a 180° turn about the vertical
        /// axis, so applying it twice gives back the original vector.
        /// </summary>
        public static Vector3 Team(Vector3 v, int side)
        {
            return side == 0 ? v : new Vector3(-v.x, v.y, -v.z);
        }

        /// <summary>
        /// Appends 39 values for one wizard, relative to origin and mirrored by side. A null wizard
        /// still writes all 39, as zeros, so the layout never shifts. Energy, air and heat are
        /// written as fractions of their capacities, with each divisor floored at 0.01.
        /// </summary>
        private static void WriteWizard(ref Writer writer, WizardMotor wizard, Vector3 origin, int side)
        {
            Present present;
            present.side = side;
            present.present = wizard != null;
            NetworkMotorState state = present.present ? wizard.CaptureNetworkState() : default;
            VecPresent(ref writer, (state.position - origin) / DistanceScale, ref present);
            VecPresent(ref writer, state.velocity / DistanceScale, ref present);
            VecPresent(ref writer, present.present ? wizard.BodyRotation * Vector3.up : Vector3.zero, ref present);
            VecPresent(ref writer, present.present ? wizard.BodyRotation * Vector3.forward : Vector3.zero, ref present);
            VecPresent(ref writer, present.present ? wizard.view.transform.forward : Vector3.zero, ref present);
            VecPresent(ref writer, present.present ? wizard.FlightAngularVelocity / 10f : Vector3.zero, ref present);
            AddPresent(ref writer,
                present.present ? state.energy / Mathf.Max(0.01f, wizard.tuning.ConcentrationCapacity) : 0f,
                ref present);
            AddPresent(ref writer,
                present.present ? state.air / Mathf.Max(0.01f, wizard.tuning.AirtimeCapacity) : 0f, ref present);
            AddPresent(ref writer,
                present.present ? state.heat / Mathf.Max(0.01f, wizard.tuning.HeatAllowance) : 0f, ref present);
            AddPresent(ref writer, state.injury / 5f, ref present);
            AddPresent(ref writer, state.downed / 5f, ref present);
            AddPresent(ref writer, state.stagger, ref present);
            AddPresent(ref writer, state.landingRecovery, ref present);
            AddPresent(ref writer, Mathf.Min(5f, state.shoveAgo) / 5f, ref present);
            AddPresent(ref writer, present.present && wizard.OnSolidGround ? 1 : 0, ref present);
            AddPresent(ref writer, present.present && wizard.FreestyleFlight ? 1 : 0, ref present);
            AddPresent(ref writer, present.present && wizard.AirJumpAvailable ? 1 : 0, ref present);
            AddPresent(ref writer, present.present && wizard.Floating ? 1 : 0, ref present);
            // One-hot encoding over phases 0 to 3; any other phase leaves all four slots at zero.
            for (int phase = 0; phase < 4; phase++) AddPresent(ref writer, state.tacklePhase == phase ? 1 : 0, ref present);
            AddPresent(ref writer, present.present ? wizard.TackleCharge : 0f, ref present);
            AddPresent(ref writer, present.present ? wizard.TackleRecoveryRemaining : 0f, ref present);
            VecPresent(ref writer, state.tackleDirection, ref present);
        }

        /// <summary>
        /// Only solid colliders outside any WizardMotor or Ember hierarchy count as geometry, so
        /// rays pass through players, the ember and triggers.
        /// </summary>
        public static bool StaticGeometry(Collider c)
        {
            return c != null && !c.isTrigger && c.GetComponentInParent<WizardMotor>() == null &&
                   c.GetComponentInParent<Ember>() == null;
        }

        public static float GeometryDistance(Vector3 origin, Vector3 direction, out bool hit)
        {
            float nearest = SensorRange;
            hit = false;
            int count = Physics.RaycastNonAlloc(origin, direction, hits, SensorRange, ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the nearest hit, so the ray is cast again with
            // RaycastAll and every hit is considered.
            if (count >= hits.Length)
            {
                foreach (var candidate in Physics.RaycastAll(origin, direction, SensorRange, ~0,
                             QueryTriggerInteraction.Ignore))
                {
                    if (candidate.distance < nearest && StaticGeometry(candidate.collider))
                    {
                        nearest = candidate.distance;
                        hit = true;
                    }
                }
                return nearest;
            }

            for (int i = 0; i < count; i++)
            {
                if (hits[i].distance < nearest && StaticGeometry(hits[i].collider))
                {
                    nearest = hits[i].distance;
                    hit = true;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns false if any written value was not finite, and output must hold at least
        /// FeatureCount entries. opponentPresent alone decides duel mode, which enables the
        /// opponent block and the match features and selects the longer episode.
        /// </summary>
        public static bool Encode(Courtyard world, int side, bool opponentPresent, bool emberDynamic,
            int episodeTicks, float[] previousActions, bool[] previousButtons, float[] output)
        {
            Oriented section;
            section.side = side;
            Writer writer = new Writer { values = output, index = 0, finite = true };
            var wizard = world.Wizards[section.side];
            var ember = world.Ember;
            var self = wizard.transform.position;
            var arena = world.Trials.DuelInterior;
            bool duel = opponentPresent;

            WriteWizard(ref writer, wizard, self, section.side);
            writer.Add(duel ? 1 : 0);
            // Outside a duel the opponent block is written for a null wizard, which yields 39
            // zeros.
            WriteWizard(ref writer, duel ? world.Wizards[1 - section.side] : null, self, section.side);
            VecOriented(ref writer, ember != null ? (ember.Body.position - self) / DistanceScale : Vector3.zero, ref section);
            VecOriented(ref writer, ember != null ? ember.Velocity / DistanceScale : Vector3.zero, ref section);
            VecOriented(ref writer, ember != null ? ember.Body.angularVelocity / 10f : Vector3.zero, ref section);
            writer.Add(ember != null && ember.Owner == wizard ? 1 : 0);
            writer.Add(duel && ember != null && ember.Owner == world.Wizards[1 - section.side] ? 1 : 0);
            writer.Add(ember != null && ember.Owner == null ? 1 : 0);
            // The two hold flags swap sources by side: side 0 reads Held for itself and
            // Casters[0].Held for the opponent, and side 1 does the reverse.
            writer.Add(ember != null && (section.side == 0 ? ember.Held : ember.Casters[0].Held) ? 1 : 0);
            writer.Add(duel && ember != null && (section.side == 0 ? ember.Casters[0].Held : ember.Held) ? 1 : 0);
            writer.Add(ember?.Heat ?? 0f);
            writer.Add((ember?.HoldRemaining ?? 0f) / 10f);
            writer.Add(ember != null ? ember.LockoutRemaining(wizard) : 0f);
            VecOriented(ref writer, ember != null ? (ember.LastReleasePoint - self) / DistanceScale : Vector3.zero, ref section);
            writer.Add(emberDynamic ? 1 : 0);

            for (int offset = 0; offset < 2; offset++)
            {
                // Offset 0 writes this side's own goal index and offset 1 the other side's, so
                // each side sees its own goal first.
                int goal = (section.side + offset) % 2;
                VecOriented(ref writer, (world.Trials.DuelGoal(goal) - self) / DistanceScale, ref section);
                VecOriented(ref writer, world.Trials.DuelGoalNormal(goal), ref section);
            }
            writer.Add(world.Trials.DuelGoalRadius / 10f);

            VecOriented(ref writer, (arena.center - self) / DistanceScale, ref section);
            // Half-sizes are unchanged by the 180° turn, so they are written without Team.
            writer.Vec(arena.extents / DistanceScale);
            // Clearances are distances from the mirrored position to each side wall and to the
            // floor and ceiling. Example: extents.x 20 and local.x 5 give 25 and 15 for the two x
            // walls.
            var local = Team(self - arena.center, section.side);
            clearances[0] = arena.extents.x + local.x;
            clearances[1] = arena.extents.x - local.x;
            clearances[2] = arena.extents.z + local.z;
            clearances[3] = arena.extents.z - local.z;
            clearances[4] = self.y - arena.min.y;
            clearances[5] = arena.max.y - self.y;
            for (int i = 0; i < clearances.Length; i++) writer.Add(clearances[i] / DistanceScale);

            for (int i = 0; i < SensorDirections.Length; i++)
            {
                // Rays start one unit above the position and turn with the side. Each ray writes a
                // distance in [0,1], where 1 means nothing within SensorRange, followed by a hit
                // flag.
                float measured = GeometryDistance(self + Vector3.up, Team(SensorDirections[i], section.side),
                    out bool hit);
                writer.Add(measured / SensorRange);
                writer.Add(hit ? 1 : 0);
            }

            var match = world.Trials.Match;
            writer.Add(duel ? 1 : 0);
            writer.Add(duel ? match.Remaining / 300f : 0f);
            writer.Add(duel ? match.OvertimeElapsed / 300f : 0f);
            writer.Add(duel && match.Overtime ? 1 : 0);
            writer.Add(duel ? (world.Trials.DuelScore[section.side] - world.Trials.DuelScore[1 - section.side]) / 10f : 0f);
            // The episode limit is 90 ticks per episode second. Example: a duel allows 90 × 30 =
            // 2700 ticks, so 1350 ticks gives 0.5, and the value stays at 0 past the limit.
            writer.Add(Mathf.Max(0f,
                1f - episodeTicks / (90f * (duel ? DuelEpisodeSeconds : SoloEpisodeSeconds))));
            // Null or short action arrays are padded with zeros so the width stays fixed.
            for (int i = 0; i < ContinuousCount; i++)
                writer.Add(previousActions != null && previousActions.Length > i ? previousActions[i] : 0f);
            for (int i = 0; i < ButtonCount; i++)
                writer.Add(previousButtons != null && previousButtons.Length > i && previousButtons[i] ? 1 : 0);
            // Any change to the writes above must keep the total at FeatureCount.
            if (writer.index != FeatureCount)
                throw new InvalidOperationException($"Freestyle observation width changed: {writer.index}");
            return writer.finite;
        }

        /// <summary>
        /// A sequential cursor over the output array. It is passed by ref so every helper advances
        /// the same index and finite flag.
        /// </summary>
        private struct Writer
        {
            public float[] values;
            public int index;
            public bool finite;
            public void Add(float value)
            {
                // A single non-finite value clears finite for the whole vector, and Encode returns
                // that flag; every value is clamped to [-10,10].
                if (!float.IsFinite(value)) finite = false;
                values[index++] = Mathf.Clamp(value, -10f, 10f);
            }
            public void Vec(Vector3 v) { Add(v.x); Add(v.y); Add(v.z); }
        }
        /// <summary>
        /// Carries whether the wizard exists and which side it is on; for an absent wizard every
        /// value becomes zero.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Present { public bool present; public int side; }
        [StructLayout(LayoutKind.Auto)]
        private struct Oriented { public int side; }

        private static void AddPresent(ref Writer w, float value, ref Present p)
        { w.Add(p.present ? value : 0f); }

        private static void VecPresent(ref Writer w, Vector3 value, ref Present p)
        { w.Vec(p.present ? Team(value, p.side) : Vector3.zero); }

        private static void VecOriented(ref Writer w, Vector3 v, ref Oriented o)
        { w.Vec(Team(v, o.side)); }
    }
}
