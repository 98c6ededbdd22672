/*
 * Lays out the trial room's pieces in room-local coordinates through Box, which takes a name,
 * centre, size, material and a collider flag: hoops made of 32 straight bars, backboards, pushable
 * guard blocks, the enclosed duel court with its two goals, water basins and energy wells, and the
 * commons course inside an invisible walled shell. BuildDuelCourt fills duelGoalFrames,
 * duelInterior, DuelGoalRadius and Wells, which DuelGoalNormal, ContainDuelSpawn and NearestWell
 * later read. Wells is cleared and rebuilt on each court build, and FormatScore turns a flat
 * score-slot index into a unit label.
 */
using UnityEngine;

namespace Torrinex
{
    public sealed partial class TrialChamber : MonoBehaviour
    {
        private void Ring(Vector3 center, float radius, bool horizontal)
        {
            // The ring is recorded offset by Origin, while the boxes below take the room-local
            // centre.
            rings.Add((Origin + center, radius, horizontal));
            for (int i = 0; i < 32; i++)
            {
                // The half-step offset puts bar centres at 5.625°, 16.875° and so on, so joints
                // between bars fall on multiples of 11.25°, including the axes.
                float a = (i + 0.5f) * Mathf.PI * 2 / 32;
                Vector3 radial = horizontal ? new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) : new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                // Each bar is one thirty-second of the circumference at radius + 0.12, plus 0.04
                // so that neighbouring straight bars overlap; for radius 2 that is 2.12 × 2π / 32
                // + 0.04 ≈ 0.456.
                GameObject bar = Box(Language.S("trial.peg"), center + radial * (radius + 0.12f), new Vector3(0.24f, 0.24f, (radius + 0.12f) * Mathf.PI * 2 / 32 + 0.04f), world.trim[0], true);
                Vector3 along = horizontal ? new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a)) : new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0);
                // The bar's long axis follows the tangent; the up hint is world up for a flat ring
                // and forward for an upright one, so the bars stay square to the ring's plane.
                bar.transform.localRotation = Quaternion.LookRotation(along, horizontal ? Vector3.up : Vector3.forward);
            }
            // Centred at half the hoop height with a height equal to it, the post runs from the
            // floor up to the hoop level, just outside the rim.
            Box(Language.S("trial.support"), new Vector3(center.x + radius + 0.4f, center.y / 2, center.z), new Vector3(0.35f, center.y, 0.35f), world.stoneLight, true);
            // Only flat (horizontal) hoops get a backboard.
            if (horizontal) Backboard(center, radius);
        }

        /// <summary>
        /// A glass panel backing the rim, stone around its frame, an ember square behind the hoop,
        /// and a stone rise carrying the panel.
        /// </summary>
        private void Backboard(Vector3 hoop, float radius)
        {
            float w = radius * 2 + 0.5f, h = 2.8f;
            // The panel's front face sits 0.3 inside the rim's far edge in +z; the glass below is
            // centred 0.15 behind that, so with its 0.3 thickness its front lies exactly on face.
            float face = hoop.z + radius - 0.3f;
            Vector3 centre = new Vector3(hoop.x, hoop.y + 1.85f, face + 0.15f);
            Box(Language.S("trial.glass"), centre, new Vector3(w, h, 0.3f), world.water, true).AddComponent<AbsorbingBackboard>();
            foreach (float side in new[] { -1f, 1f })
            {
                // Frame strips are 0.04 deep and centred 0.025 in front of the glass face, so they
                // sit on its front from face − 0.045 to face − 0.005.
                Box(Language.S("trial.frame"), new Vector3(centre.x + side * (w / 2 - 0.06f), centre.y, face - 0.025f), new Vector3(0.12f, h, 0.04f), world.stoneLight, false);
                Box(Language.S("trial.frame"), new Vector3(centre.x, centre.y + side * (h / 2 - 0.06f), face - 0.025f), new Vector3(w, 0.12f, 0.04f), world.stoneLight, false);
            }
            float R = radius - 0.65f, r = radius - 0.35f;
            // For radius 2: R = 1.35, r = 1.65, r² − R² = 0.9, so chord = 1.6 × 0.949 ≈ 1.52, and
            // the target square is about 1.52 wide and 1.3 tall.
            float chord = 1.6f * Mathf.Sqrt(r * r - R * R);
            float rim = hoop.y + 1.65f;
            foreach (float side in new[] { -1f, 1f })
            {
                // The vertical bars at ±chord/2 and the horizontal bars at ±0.65 form the square's
                // outline around the height rim, a little in front of the frame.
                Box(Language.S("trial.square"), new Vector3(hoop.x + side * chord / 2, rim, face - 0.052f), new Vector3(0.07f, 1.3f, 0.025f), world.emberMaterial, false);
                Box(Language.S("trial.square"), new Vector3(hoop.x, rim + side * 0.65f, face - 0.052f), new Vector3(chord, 0.07f, 0.025f), world.emberMaterial, false);
            }
            // The rise stands 0.5 behind the panel face and reaches from the floor up to the
            // panel's centre height.
            Box(Language.S("trial.rise"), new Vector3(hoop.x, centre.y / 2, face + 0.5f), new Vector3(0.3f, centre.y, 0.3f), world.stoneLight, true);
        }

        private Rigidbody Guard(Vector3 position, float mass)
        {
            GameObject g = Box(Language.S("trial.guard"), position, new Vector3(1.4f, 2.8f, 0.65f), world.stoneLight, true);
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.mass = mass;
            // Continuous dynamic detection stops fast bodies from passing through the light guard
            // between physics steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // The glyph is parented to the guard, so it moves with the body when the guard is
            // knocked over.
            ShapeKit.Box(Language.S("trial.glyph"), g.transform, new Vector3(0, 0.15f, -0.52f), new Vector3(0.4f, 0.2f, 0.04f), world.trim[0], false);
            return rb;
        }

        public Bounds DuelInterior => duelInterior;
        /// <summary>
        /// When no frame was built, the fallback matches the rotations BuildDuelCourt gives the
        /// frames: goal 0 faces −z and goal 1 faces +z.
        /// </summary>
        public Vector3 DuelGoalNormal(int player) => duelGoalFrames[player] != null ? duelGoalFrames[player].forward : (player == 0 ? Vector3.back : Vector3.forward);

        public Vector3 ContainDuelSpawn(Vector3 point, WizardMotor wizard)
        {
            // Outside an arena, or before the room exists, the point is returned unchanged.
            if (!Arena || room == null) return point;
            if (ForestArena) return ContainForest(point, world.Ember.GetComponent<SphereCollider>().radius + 0.6f);
            // Expand with a negative amount shrinks the total size, so each face moves in by one
            // ember radius plus 0.05, keeping a spawned ember clear of the walls.
            Bounds safe = duelInterior; safe.Expand(-2f * (world.Ember.GetComponent<SphereCollider>().radius + 0.05f));
            Vector3 contained = safe.ClosestPoint(point);
            // A point already inside the safe box, within 1 mm after clamping, is kept as given.
            if ((contained - point).sqrMagnitude < 1e-6f) return point;
            // If clamping would put the spawn within 0.8 horizontally of the wizard, it is moved
            // to 0.9 toward the court centre and 1.5 up from the wizard, then clamped again.
            if (Vector3.ProjectOnPlane(contained - wizard.transform.position, Vector3.up).sqrMagnitude < 0.8f * 0.8f)
            {
                Vector3 preferred = Vector3.ProjectOnPlane(duelInterior.center - wizard.transform.position, Vector3.up).normalized;
                contained = safe.ClosestPoint(wizard.transform.position + preferred * 0.9f + Vector3.up * 1.5f);
            }
            return contained;
        }

        private void BuildDuelCourt()
        {
            if (ForestArena) { BuildForestCourt(); return; }
            // The tuned diameter is held to 2–16, so the goal radius is 1–8.
            DuelGoalRadius = Mathf.Clamp(world.tuning.duelHoopDiameter, 2f, 16f) * 0.5f;
            for (int i = 0; i < 2; i++)
            {
                // The hoop centre sits at radius + 0.4, so the bars, which reach out to radius +
                // 0.24, clear the floor by 0.16; goal 0 is at z = 28 and goal 1 at z = −20.
                Vector3 c = new Vector3(0, DuelGoalRadius + 0.4f, i == 0 ? 28 : -20);
                var frame = new GameObject("DuelGoal" + i).transform;
                frame.SetParent(room.transform, false);
                // The frame is given its world pose, Origin + c; the segments parented below with
                // worldPositionStays keep their placed poses and become children of the frame.
                frame.SetPositionAndRotation(Origin + c, Quaternion.LookRotation(i == 0 ? Vector3.back : Vector3.forward));
                duelGoalFrames[i] = frame;
                for (int k = 0; k < 32; k++)
                {
                    float a = (k + 0.5f) * Mathf.PI * 2 / 32;
                    Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    Transform segment = Box(Language.S("trial.goal.ring"), c + dir * (DuelGoalRadius + 0.12f), new Vector3(0.24f, 0.24f, (DuelGoalRadius + 0.12f) * Mathf.PI * 2 / 32 + 0.04f), world.Craft.GoalEnamel(i), true).transform;
                    segment.localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0), Vector3.forward);
                    segment.SetParent(frame, true);
                }
                Box(Language.S("trial.goal.lintel"), c + new Vector3(0, DuelGoalRadius + 0.14f, 0), new Vector3(1.4f, 0.2f, 0.6f), world.Craft.GoalEnamel(i), true).transform.SetParent(frame, true);
                foreach (float side in new[] { -1f, 1f })
                    Box(Language.S("trial.support"), new Vector3(c.x + side * (DuelGoalRadius + 0.4f), c.y / 2, c.z), new Vector3(0.35f, c.y, 0.35f), world.stoneLight, true).transform.SetParent(frame, true);
                DressGoal(frame, c.y, i);
            }
            // The ceiling is at least 6 and always at least one unit above the top of the hoop.
            float ceiling = Mathf.Max(6f, world.tuning.duelCeilingHeight, DuelGoalRadius * 2 + 1);
            // The bounds match the inner wall faces: the flanks at ±30.5, 0.7 thick, give ±30.15
            // (60.3 wide), and the end walls at −34 and 42 give −33.65 to 41.65 (75.3 deep,
            // centred at z = 4).
            duelInterior = new Bounds(Origin + new Vector3(0, ceiling / 2, 4), new Vector3(60.3f, ceiling, 75.3f));
            Box(Language.S("trial.far-wall"), new Vector3(0, ceiling / 2, -34), new Vector3(62, ceiling, 0.7f), world.stoneLight, true);
            Box(Language.S("trial.far-wall"), new Vector3(0, ceiling / 2, 42), new Vector3(62, ceiling, 0.7f), world.stoneLight, true);
            foreach (float side in new[] { -1f, 1f }) Box(Language.S("trial.flank"), new Vector3(side * 30.5f, ceiling / 2, 4), new Vector3(0.7f, ceiling, 77), world.stoneLight, true);
            ((MeshRenderer)Box(Language.S("trial.ceiling"), new Vector3(0, ceiling + 0.35f, 4), new Vector3(62, 0.7f, 77), world.stone, true).GetComponent<MeshRenderer>()).enabled = false;
            for (int i = -2; i <= 2; i++)
                Box(Language.S("trial.seam"), new Vector3(i * 13, ceiling - 0.15f, 4), new Vector3(0.055f, 0.055f, 77), world.Craft.WardEdge, false).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (float side in new[] { -1f, 1f })
                Box(Language.S("trial.lane"), new Vector3(side * 18.5f, 0.021f, 4), new Vector3(23, 0.016f, 0.12f), world.Craft.Inlay, false);
            Box(Language.S("trial.lane"), new Vector3(0, 0.021f, 4), new Vector3(14, 0.016f, 0.12f), world.Craft.Inlay, false);
            var arena = ArenaField.Court;
            BuildReplayableArenaArt(ceiling, arena);
            // Basins sit at the same four points as the big wells placed further down.
            if (world.tuning.HeatResource) foreach (float side in new[] { -1f, 1f }) { Basin(new Vector3(side * 20, 0, -30)); Basin(new Vector3(side * 20, 0, 38)); }
            if (world.tuning.GoalWard && world.tuning.wardRadius > 0)
                for (int i = 0; i < 2; i++)
                {
                    Vector3 n = DuelGoal(i) - Origin;
                    float wardY = -n.y;
                    // The ward is the circle where a sphere of wardRadius around the goal point
                    // meets the floor; for a goal at height 3.4 and wardRadius 5, mouth = √(25 −
                    // 11.56) ≈ 3.67.
                    float mouth = wardY * wardY <= world.tuning.wardRadius * world.tuning.wardRadius
                        ? Mathf.Sqrt(world.tuning.wardRadius * world.tuning.wardRadius - wardY * wardY)
                        : 0f;
                    // The ward is skipped when the sphere misses the floor or leaves a circle
                    // narrower than 0.5.
                    if (mouth < 0.5f) continue;
                    GameObject ring = ShapeKit.RingMesh(Language.S("trial.ward"), room.transform, new Vector3(n.x, 0.03f, n.z), mouth, 0.14f, world.Craft.GoalEnamel(i), 64);
                    // Tilting the ring 90° about x lays it flat, 0.03 above the floor.
                    ring.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    ring.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            // Clearing first keeps wells from an earlier build out of NearestWell.
            Wells.Clear();
            if (world.tuning.duelSpatialEnergy)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    Well(new Vector3(side * 20, 0, -30), true);
                    Well(new Vector3(side * 20, 0, 38), true);
                    // With pads on, each side adds three dishes, and two more are placed on the
                    // centre line, for eight pads next to the four big wells.
                    if (world.tuning.duelMidfieldPads) { Well(new Vector3(side * 12, 0, 4), false); Well(new Vector3(side * 6, 0, -8), false); Well(new Vector3(side * 6, 0, 16), false); }
                }
                if (world.tuning.duelMidfieldPads) { Well(new Vector3(0, 0, -26), false); Well(new Vector3(0, 0, 34), false); }
            }
        }

        private void Basin(Vector3 local)
        {
            GameObject water = Box(Language.S("trial.heat.recess"), local + Vector3.up * 0.1f, new Vector3(5.2f, 0.2f, 5.2f), world.water, true);
            // The water box is a trigger, so bodies pass into it rather than resting on top.
            water.GetComponent<BoxCollider>().isTrigger = true;
            water.AddComponent<WaterBasin>();
            foreach (float side in new[] { -1f, 1f })
            {
                // The 0.3-wide bronze bars centred at ±2.75 line up with the water's 2.6
                // half-width, and their 5.8 length covers the corners.
                Box(Language.S("trial.inlay"), local + new Vector3(side * 2.75f, 0.14f, 0), new Vector3(0.3f, 0.28f, 5.8f), world.Craft.Bronze, false);
                Box(Language.S("trial.inlay"), local + new Vector3(0, 0.14f, side * 2.75f), new Vector3(5.8f, 0.28f, 0.3f), world.Craft.Bronze, false);
            }
        }

        private void Well(Vector3 local, bool big)
        {
            GameObject go = new GameObject(big ? Language.S("trial.heat.gem") : Language.S("trial.heat.dish")); go.transform.SetParent(room.transform, false); go.transform.localPosition = local;
            // The amount and respawn values come from the well or pad tuning depending on big, and
            // they are set before Build is called.
            var w = go.AddComponent<EnergyWell>(); w.world = world; w.big = big; w.amount = big ? world.tuning.duelWellAmount : world.tuning.duelPadAmount; w.respawn = big ? world.tuning.duelWellRespawn : world.tuning.duelPadRespawn; w.Build(world.water); Wells.Add(w);
        }

        public EnergyWell NearestWell(Vector3 from, float preferZSign)
        {
            EnergyWell best = null; float best_d = float.MaxValue;
            foreach (var w in Wells)
            {
                if (w == null || !w.Available) continue;
                // Score is distance, minus 6 for a big well, plus 8 when the well is on the other
                // side of the z = Origin.z + 4 midline from preferZSign. A big well 20 away on the
                // preferred side scores 14 and beats a pad 12 away across the line, which scores
                // 20.
                float d = Vector3.Distance(from, w.transform.position) - (w.big ? 6 : 0) + (Mathf.Sign(w.transform.position.z - (Origin.z + 4)) == preferZSign ? 0 : 8);
                if (d < best_d) { best_d = d; best = w; }
            }
            // Returns null when no well is available.
            return best;
        }

        private void BuildCommons()
        {
            Ring(new Vector3(-12, 4, 14), 2.4f, false);
            Ring(new Vector3(12, 6, 22), 2, true);
            for (int i = 0; i < 4; i++)
            {
                // Four guards sit on the floor at x = −16, −13, −10, −7, with masses 0.5, 0.75,
                // 1.0 and 1.25.
                Guard(new Vector3(-16 + i * 3, 1.4f, 33), 0.5f + i * 0.25f);
                // The steps climb 2 in height and move 3 in x and 4 in z each, from (11, 1.5, 7)
                // up to (20, 7.5, 19).
                Box(Language.S("trial.step"), new Vector3(11 + i * 3, 1.5f + i * 2, 7 + i * 4), new Vector3(4, 0.5f, 4), world.stoneLight, true);
            }
            var ramp = Box(Language.S("trial.slope"), new Vector3(-12, 1, 2), new Vector3(8, 4.8f, 7), world.stoneLight, true);
            ramp.transform.localRotation = Quaternion.Euler(-20, 25, 0);
            // The block is pushed down 2.15 along its tilted up axis, leaving its top face 0.25
            // past the original centre (2.4 half-height minus 2.15), so only a sloped surface
            // shows above the floor.
            ramp.transform.localPosition -= ramp.transform.localRotation * Vector3.up * 2.15f;
            Box(Language.S("trial.jamb"), new Vector3(0, 3, 45), new Vector3(14, 6, 0.7f), world.stoneLight, true);
            BuildCommonsShield();
        }

        private void BuildCommonsShield()
        {
            Vector3 mid = new Vector3(0, 12, 18);
            float length = 76f;
            // Five plates with hidden renderers close the commons into a box: ends at z = −20 and
            // 56, sides at x = ±30, and a lid whose underside is at y = 24; the 76 length spans
            // −20 to 56 around mid.z = 18.
            foreach ((string n, Vector3 c, Vector3 s) in new[]
                { (Language.S("trial.shield.plate"), new Vector3(0, 12, -20), new Vector3(60.7f, 24, 0.7f)), (Language.S("trial.shield.plate"), new Vector3(0, 12, 56), new Vector3(60.7f, 24, 0.7f)),
                  (Language.S("trial.shield.plate"), new Vector3(-30, 12, mid.z), new Vector3(0.7f, 24, length)),
                  (Language.S("trial.shield.plate"), new Vector3(30, 12, mid.z), new Vector3(0.7f, 24, length)), (Language.S("trial.shield.plate"), new Vector3(0, 24.35f, mid.z), new Vector3(60.7f, 0.7f, length)) })
                ((MeshRenderer)Box(n, c, s, world.stone, true).GetComponent<MeshRenderer>()).enabled = false;
            // Each veil quad sits 0.36 inside the centre of its plate, just within the plate's
            // inner face at 0.35, and is rotated to line that plate.
            foreach ((string n, Vector3 c, Vector3 s, Vector3 r) in new[]
            {
                (Language.S("trial.shield.wall"), new Vector3(0, 12, -19.64f), new Vector3(60, 24, 1), new Vector3(0, 180, 0)), (Language.S("trial.shield.wall"), new Vector3(0, 12, 55.64f), new Vector3(60, 24, 1), Vector3.zero),
                (Language.S("trial.shield.wall"), new Vector3(-29.64f, 12, mid.z), new Vector3(length, 24, 1), new Vector3(0, -90, 0)), (Language.S("trial.shield.wall"), new Vector3(29.64f, 12, mid.z), new Vector3(length, 24, 1), new Vector3(0, 90, 0)),
                (Language.S("trial.shield.wall"), new Vector3(0, 23.985f, mid.z), new Vector3(60, length, 1), new Vector3(90, 0, 0)) })
                { var wall = ShapeKit.Primitive(n, PrimitiveType.Quad, room.transform, c, s, world.Craft.Veil, false); wall.transform.localRotation = Quaternion.Euler(r); wall.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
            for (int i = -2; i <= 2; i++) Box(Language.S("trial.seam"), new Vector3(i * 15, 23.85f, mid.z), new Vector3(0.055f, 0.055f, length), world.Craft.WardEdge, false).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public string FormatScore(int index, float value)
        {
            // Zero or negative values show as a dash and get no unit.
            if (value <= 0) return "—";
            // Score slots come three to a trial kind, so index 4 falls in kind 1 and index 6 in
            // kind 2.
            TrialKind kind = (TrialKind)(index / 3);
            string text = value.ToString(Language.Format);
            switch (kind)
            {
                case TrialKind.Distance:
                case TrialKind.WizardHeight:
                case TrialKind.PlankJump: return text + " " + Language.S("dist.unit.cm");
                case TrialKind.Impact: return text + " " + Language.S("unit.p");
                // Every other kind uses the "hp.unit.s" string.
                default: return text + " " + Language.S("hp.unit.s");
            }
        }
    }
}
