/*
 * Stages scripted two-wizard ember scenarios on the Courtyard, samples each one every physics
 * step, and writes a one-line JSON summary of it. Run places Wizards[0], Wizards[1] and the ember
 * according to the drill index and snapshots the counters. FixedUpdate then tracks the closest
 * separation, how far the second wizard has crossed past the first's start, and the first change
 * of ember owner. After 8 seconds, a checkpoint restart, a new Run or disabling, Finish logs the
 * record, appends it to a .jsonl file in persistentDataPath and sets drill back to -1, which means
 * idle.
 */
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Torrinex
{
    public sealed class StakesDrills : MonoBehaviour
    {
        /// <summary>
        /// Set only when For adds the component; a StakesDrills already on the Courtyard keeps
        /// whatever world it holds.
        /// </summary>
        Courtyard world;
        /// <summary>
        /// Index into All of the running drill; -1 means none runs, and FixedUpdate, Update and
        /// Finish all test for it.
        /// </summary>
        int drill = -1;
        /// <summary>
        /// firstChange stays -1 until the ember's owner first differs from startOwner; after that
        /// it holds the seconds since startedAt.
        /// </summary>
        float startedAt, firstChange = -1;
        WizardMotor attacker, defender;
        Vector3 approach, attackerStart;
        float closest, overshoot;
        WizardMotor startOwner, firstOwner;
        /// <summary>
        /// Counter snapshots taken in Run, so Finish reports only what happened during this drill.
        /// </summary>
        int dashes0, strikes0, whiffs0, snaps0;

        /// <summary>
        /// Run's switch places the wizards and ember by position in this array: index 0 uses the
        /// default layout, and index 5 also warms the ember.
        /// </summary>
        public static readonly (string, string)[] All =
        {
            ("regather",      "owner changes before contact"),
            ("clean-return",  "cone worn, opening crossed, host singles clean"),
            ("home-pass",     "cone worn, ball leaves at zero relative speed"),
            ("past-striker",  "cone worn, ball overtakes the running bonus"),
            ("approach-speed","cone worn, crossing owner out-ruins static one"),
            ("present",       "current authored tolerances"),
        };

        /// <summary>
        /// Reuses the component already on the Courtyard, or else adds one and binds it to that
        /// Courtyard.
        /// </summary>
        public static StakesDrills For(Courtyard world)
        {
            var d = world.GetComponent<StakesDrills>();
            if (d == null) { d = world.gameObject.AddComponent<StakesDrills>(); d.world = world; }
            return d;
        }

        /// <summary>
        /// Drills need stakes tuning, an arena trial and a second wizard; in a networked match only
        /// the host of an active online room may run them.
        /// </summary>
        public static bool Available(Courtyard world) =>
            world != null && world.tuning.stakes && world.Trials.Arena && world.Second != null &&
            (!world.Networked || (OnlineRoom.Active && OnlineRoom.Instance.IsHost));

        public int Current => drill;

        public void Run(int index)
        {
            // Unavailable or out-of-range requests are ignored; otherwise any drill in progress is
            // finished and logged before the new one starts.
            if (!Available(world) || index < 0 || index >= All.Length) return;
            Finish();
            drill = index;
            attacker = world.Wizards[0];
            defender = world.Wizards[1];
            var chamber = world.Trials;
            var b = world.Ember;
            var center = TrialChamber.Origin + new Vector3(0, .18f,
                                                           chamber.Field == ArenaField.Forest ? 4 : 4);
            // forward is the flattened direction from the start point toward duel goal 1; if the
            // goal lies straight above or at center, it falls back to world forward.
            var forward = Vector3.ProjectOnPlane(chamber.DuelGoal(1) - center, Vector3.up).normalized;
            if (forward.sqrMagnitude < .5f) forward = Vector3.forward;
            var right = Vector3.Cross(Vector3.up, forward);
            // Default layout: first wizard at center, second 14 units ahead, ember 1.3 ahead and
            // 1.1 up, nothing moving. For example, drill 4 moves the ember 12 ahead, flying back
            // at 14 units/s, with the second wizard 4 ahead and 5 to the right.
            var aPos = center; var dPos = center + forward * 14;
            var ball = aPos + forward * 1.3f + Vector3.up * 1.1f;
            var ballVelocity = Vector3.zero;
            var defenderVelocity = Vector3.zero;
            switch (index)
            {
                case 1: aPos = center - forward * 14; dPos = center + forward * 14;
                        ball = center + Vector3.up * 1.2f; break;
                case 2: dPos = center + forward * 10 + right * 2;
                        defenderVelocity = -forward * 14; break;
                case 3: ball = aPos - forward * 1.4f + Vector3.up * 1.1f; dPos = center + forward * 12; break;
                case 4: ball = aPos + forward * 12 + Vector3.up * 1.3f;
                        ballVelocity = -forward * 14; dPos = center + forward * 4 + right * 5; break;
                case 5: dPos = center + forward * 4 + right * 1.5f; break;
            }
            Place(attacker, aPos, aPos + forward);
            Place(defender, dPos, aPos);
            if (defenderVelocity.sqrMagnitude > 0) defender.DrillVelocity(defenderVelocity);
            b.Teleport(ball, ballVelocity);
            if (index == 5) b.WarmForDrill(.7f);
            startedAt = Time.time;
            attackerStart = aPos;
            // Points from the second wizard's start toward the first's; FixedUpdate projects onto
            // it to measure overshoot.
            approach = (aPos - dPos).normalized;
            // closest starts at MaxValue so the first sample sets it; overshoot starts at 0, so
            // only crossing beyond aPos registers.
            closest = float.MaxValue; overshoot = 0; firstChange = -1;
            startOwner = b.Owner; firstOwner = null;
            dashes0 = attacker.Dashes + defender.Dashes; strikes0 = b.Strikes;
            whiffs0 = b.CatchWhiffs; snaps0 = b.HoldSnaps;
            b.Report("stakes drill: " + All[index].Item1);
        }

        static void Place(WizardMotor motor, Vector3 position, Vector3 look)
        {
            motor.ResetTo(position); motor.Face(look);
            motor.view.RecenterAfterTeleport();
        }

        void FixedUpdate()
        {
            if (drill < 0 || world == null || attacker == null || defender == null) return;
            var b = world.Ember;
            var distance = Vector3.Distance(attacker.transform.position, defender.transform.position);
            closest = Mathf.Min(closest, distance);
            // Projection is negative while the second wizard is still short of aPos and positive
            // once it passes it; the maximum is kept.
            overshoot = Mathf.Max(overshoot, Vector3.Dot(
                defender.transform.position - attackerStart, approach));
            // Only the first ownership change is recorded; later changes show up only as
            // final_owner.
            if (firstChange < 0 && b.Owner != startOwner)
            { firstChange = Time.time - startedAt; firstOwner = b.Owner; }
            if (Time.time - startedAt > 8f) Finish();
        }

        void Update()
        {
            // The checkpoint input restarts the same drill: Run finishes and logs the current one,
            // then places everything again.
            if (drill >= 0 && world != null && world.Input.CheckpointPressed && Available(world))
                Run(drill);
        }

        void Finish()
        {
            if (drill < 0 || world == null) return;
            var b = world.Ember;
            var line = new StringBuilder("{");
            // Values are appended raw, so string values arrive pre-quoted; only the entry marked
            // last omits the comma, so hold_snaps must stay last.
            void Add(string key, string value, bool last = false) =>
                line.Append('"').Append(key).Append("\":")
                    .Append(value).Append(last ? "" : ",");
            string Name(WizardMotor m) => m == null ? "none" : m == attacker ? "attacker" : "defender";
            Add("drill", '"' + All[drill].Item1 + '"');
            Add("stakes_stage", '"' + world.tuning.CurrentStakesStage.ToString() + '"');
            // InvariantCulture keeps a decimal point in every locale, so the line stays valid
            // JSON.
            Add("duration_s", (Time.time - startedAt).ToString("0.000", CultureInfo.InvariantCulture));
            // Written as JSON null when the owner never changed during the drill.
            Add("first_owner_change_s", firstChange < 0 ? "null"
                : firstChange.ToString("0.000", CultureInfo.InvariantCulture));
            Add("first_winner", '"' + Name(firstOwner) + '"');
            Add("final_owner", '"' + Name(b.Owner) + '"');
            Add("closest_distance_units", closest.ToString("0.000", CultureInfo.InvariantCulture));
            Add("overshoot_units", overshoot.ToString("0.000", CultureInfo.InvariantCulture));
            Add("dashes", (attacker.Dashes + defender.Dashes - dashes0).ToString());
            Add("deliveries", (b.Strikes - strikes0).ToString());
            Add("catch_whiffs", (b.CatchWhiffs - whiffs0).ToString());
            Add("hold_snaps", (b.HoldSnaps - snaps0).ToString(), true);
            line.Append('}');
            Debug.Log("WIZCOURT_STAKES_CONTEST " + line);
            // Each Finish appends one JSON object per line; any write failure is caught and the
            // log line above still stands.
            try { File.AppendAllText(Path.Combine(Application.persistentDataPath,
                "wizcourt_stakes_contests.jsonl"), line + "\n"); }
            catch (System.Exception) { }
            // Resetting here makes a later Finish, such as the one from OnDisable, a no-op.
            drill = -1;
        }

        /// <summary>
        /// A drill cut short by disabling is still recorded, with its shorter duration.
        /// </summary>
        void OnDisable() => Finish();
    }
}
