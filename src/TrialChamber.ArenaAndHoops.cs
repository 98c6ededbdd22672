using System.Collections.Generic;
using UnityEngine;

namespace Torrinex {
    public sealed partial class TrialChamber : MonoBehaviour {
        void OnGUI() {
            if (PresentationBusy || world.GoalReplays != null && world.GoalReplays.Showing
                || ArrivalCurtain.Up || OnboardingMatch.CardUp) return;
            CourtStyle.Apply();
            // The cosmetic drawer owns the right edge while trying on gear;
            // the floating instruction card would fall behind it. Go back to
            // the match from the shop to restore it.
            if (world.Menu && world.Menu.ShopTryOnActive) return;
            if (world.Input.Paused) return;
            if (heading == null) {
                heading = CourtStyle.HudStyle(28, true, TextAnchor.MiddleLeft);
                body = CourtStyle.HudStyle(17, false, TextAnchor.MiddleLeft);
                small = CourtStyle.HudStyle(14, false, TextAnchor.MiddleLeft);
                distanceStyle = CourtStyle.HudStyle(46, true, TextAnchor.MiddleCenter, false);
                centered = CourtStyle.HudStyle(14, false, TextAnchor.MiddleCenter);
                resultHeading = CourtStyle.HudStyle(22, true, TextAnchor.MiddleCenter, false);
                resultBody = CourtStyle.HudStyle(19, false, TextAnchor.MiddleCenter);
                button = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            }
            float guiScale = Mathf.Clamp(Screen.height / 900f, 0.5f, 2f);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * guiScale);
            float width = Screen.width / guiScale;
            float height = Screen.height / guiScale;
            if (room == null || world.TutorialActive) return;
            Color baseColor = GUI.color;
            if (Time.time < crossingCueUntil) {
                if (PlayerAccess.IsAdmin || !ReadoutCue(crossingCue)) {
                    GUI.color = new Color(Pass.r, Pass.g, Pass.b, Mathf.Clamp01(crossingCueUntil - Time.time));
                    GUI.Label(new Rect(width / 2f - 340f, height * .3f, 680f, 32f), crossingCue, centered);
                    if (crossingCue != null && crossingCue.StartsWith(caa.eei.aNe()) && LastGoalSpeed > 0f) {
                        GUI.Label(new Rect(width / 2f - 180f, height * .3f + 34f, 360f, 28f),
                            GoalSpeedText.Format(LastGoalSpeed, world.LocalWizard.view.Settings.goalSpeedMph), centered);
                    }
                    GUI.color = baseColor;
                }
            }
            if (IntroOpacity > 0f && !Duel) {
                // Free play is a corner reference rather than a reading
                // assignment before the wizard is allowed to act.
                if (!FreePlay || Arena || PracticeFlightProgress <= 0) {
                    GUI.color = new Color(1f, 1f, 1f, IntroOpacity);
                    if (Arena || FreePlay) {
                        // Casual modes should not look administrative.
                        CourtStyle.Word(new Rect(width / 2f - 340f, 22f, 680f, 32f), Arena ? caa.eei.aoQ() : caa.eei.amA(), 20, true, TextAnchor.MiddleCenter);
                        CourtStyle.Word(new Rect(width / 2f - 340f, 54f, 680f, 26f), FreePlay ? Feedback : Instructions(),
                            13, false, TextAnchor.MiddleCenter, CourtStyle.Dim);
                    } else {
                        CourtStyle.Fill(new Rect(width / 2f - 350f, 16f, 700f, 92f), Surface);
                        CourtStyle.Label(new Rect(width / 2f - 340f, 24f, 680f, 32f), Names[(int) Kind] + caa.eei.BF() + Tiers[Tier].ToUpperInvariant(), 18, true, TextAnchor.MiddleCenter, CourtStyle.Cream);
                        GUI.Label(new Rect(width / 2f - 340f, 57f, 680f, 50f), Instructions(), centered);
                    }
                    GUI.color = baseColor;
                }
            }
            // Free play leaves the corner alone; the trial readout steps aside.
            if (FreePlay) return;
            CourtStyle.Fill(new Rect(width - 204f, height - 126f, 180f, 56f), Surface);
            CourtStyle.Label(new Rect(width - 192f, height - 123f, 156f, 20f), caa.eei.aoq(), 12, false, TextAnchor.MiddleCenter, CourtStyle.Dim);
            CourtStyle.Label(new Rect(width - 192f, height - 103f, 156f, 29f), world.Wizard.Velocity.magnitude.ToString(caa.eei.bn()) + caa.eei.Cg(), 20, true, TextAnchor.MiddleCenter, CourtStyle.Cream);
            float top = IntroOpacity > 0f ? 126 : 24;
            bool torrinex = IsWizardTrial, dist = Kind == TrialKind.Distance, asc = Kind == TrialKind.Ascent;
            if (torrinex) DrawWizardTrial(width, top);
            else {
            Bar(new Rect(width / 2f - 300f, top - 8f, 600f, dist ? 142 : asc ? 129 : 116), Surface);
            string score = dist
                ? (TrackingCast ? LiveDistance : Finished && Score > 0f ? Score : LiveDistance).ToString(caa.eei.bn()) + caa.eei.Cn()
                : Kind == TrialKind.Impact ? (Finished ? Score : world.Ember.Speed).ToString(caa.eei.bn()) + caa.eei.Cg()
                : (Finished ? Score : Elapsed).ToString(caa.eei.bn()) + caa.eei.CM();
            GUI.Label(new Rect(width / 2f - 200f, top, 400f, 58f), score, distanceStyle);
            string readout = dist
                ? shot ? caa.eei.aot() + CurrentHeight.ToString(caa.eei.bn()) + caa.eei.aoU() + PeakHeight.ToString(caa.eei.bn()) + caa.eei.Cn()
                  : caa.eei.aoS() + world.Ember.Speed.ToString(caa.eei.bn()) + (ImpulsePractice ? caa.eei.aoT() : caa.eei.aos() + world.Ember.ReleaseHeightAim.ToString(caa.eei.Cd()) + caa.eei.dU())
                : asc ? AscentProgress
                : caa.eei.aoR() + FormatScore(Current, best[Current]) + (PracticeTrial ? caa.eei.E() : caa.eei.aor() + FormatScore(Current, Goal));
            if (dist && Finished && Score <= 0f) readout = caa.eei.aou() + readout;
            GUI.Label(new Rect(width / 2f - 370f, top + 59, 740f, 26f), readout, centered);
            // The ascent step reads in the carried palette: warm cream while
            // grounded, gold the instant the wizard stands on the platform.
            if (asc && !string.IsNullOrEmpty(AscentStep))
                CourtStyle.Word(new Rect(width / 2f - 370f, top + 87, 740f, 26f), AscentStep, 15, true, TextAnchor.MiddleCenter,
                    world.Wizard.OnEmber ? CourtStyle.Gold : CourtStyle.Cream);
            if (dist) {
                GUI.Label(new Rect(width / 2f - 370f, top + 85f, 740f, 26f), (shot ? caa.eei.aoV() + FlightTime.ToString(caa.eei.bn()) + caa.eei.aov() : caa.eei.E()) + caa.eei.aoR() + FormatScore(Current, best[Current]) + (ImpulsePractice ? caa.eei.E() : caa.eei.aor() + FormatScore(Current, Goal)), centered);
                // A bright travel line and target, with this shot's best as a
                // second mark, so the attempt is judged at a glance rather than
                // parsed as two distant numbers. The impulse workshop has no
                // target to reach - only the personal best in the readout above.
                float scale = Mathf.Max(1f, Mathf.Max(Goal, Mathf.Max(AttemptBest, LiveDistance))) * 1.15f;
                float lineX = width / 2f - 160f, lineY = top + 120f;
                Bar(new Rect(lineX, lineY, 320f, 4f), CourtStyle.Shade);
                Bar(new Rect(lineX, lineY, 320f * Mathf.Clamp01(LiveDistance / scale), 4f), CourtStyle.Gold);
                if (!ImpulsePractice)
                    Bar(new Rect(lineX + 320f * Goal / scale, lineY - 4f, 2f, 12f), CourtStyle.Cream);
                if (AttemptBest > 0f) Bar(new Rect(lineX + 320f * AttemptBest / scale, lineY - 4f, 2f, 12f), Pass);
            }
            }
            bool precisionReading = CastingTrial && !shot;
            if (precisionReading) {
                bool quiet = WizardInsideCastingArea;
                // Centered under the readout (which spans width/2 +/- 300),
                // never running into the impulse popup on the right edge.
                float laneW = Mathf.Min(700f, width - 304f);
                float laneX = (width + 252f - laneW) / 2f;
                CourtStyle.Fill(new Rect(laneX, height - 151f, laneW, 52f), Surface);
                CourtStyle.Label(new Rect(laneX + 12f, height - 147f, laneW - 24f, 44f), quiet ? ImpulsePractice ? caa.eei.aoX() : caa.eei.aow() : caa.eei.aoW(), 16, true, TextAnchor.MiddleCenter, quiet ? CourtStyle.Gold : CourtStyle.Coral);
            }
            if (HasResult) {
                // The room keeps an accepted result locked until the shared
                // celebration reveals it; the standalone screen is the fallback
                // when there is no presenting score zone.
                if (Presentation != null && (Presentation.Pending || Presentation.Busy)) return;
                float left = width / 2f - 360f, panelY = top + (dist || torrinex ? 158 : 116f);
                Panel(new Rect(left, panelY, 720f, 150f));
                Color accent = resultPassed ? Pass : CourtStyle.Gold;
                Bar(new Rect(left, panelY, 4f, 150f), accent);
                GUI.color = accent;
                GUI.Label(new Rect(left + 18f, panelY + 8f, 684f, 30f), resultTitle, resultHeading);
                GUI.color = baseColor;
                GUI.Label(new Rect(left + 18f, panelY + 36f, 684f, 48f), ResultMessage, resultBody);
                GUI.Label(new Rect(left + 18f, panelY + 88f, 684f, 30f), TrialLeaderboards.Notice, centered);
                GUI.Label(new Rect(left + 18f, panelY + 122f, 684f, 24f), Finished ? ControlBindings.Label(GameAction.Checkpoint, world.LocalInput.UsingGamepad) + caa.eei.aoy()
                    : IsWizardTrial ? caa.eei.aoY() : caa.eei.aox(), centered);
                return;
            }
            if (!HasResult && !shot && !WizardAttemptStarted && !string.IsNullOrEmpty(TrialLeaderboards.Notice)) CourtStyle.Label(new Rect(width / 2f - 350f, top + 152f, 700f, 42f), TrialLeaderboards.Notice, 15, false, TextAnchor.MiddleCenter, CourtStyle.Cream);
        }
        static void Bar(Rect rect, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
        static void Panel(Rect r) { Color c = GUI.color; GUI.color = Surface; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = c; }
        // What the next court should be. Online rooms read the room's synchronised
        // config; the offline sessions keep the local picker.
        public ArenaField RequestedField => OnlineRoom.Active && OnlineRoom.Instance.Config != null
            ? ArenaFields.Clamp(OnlineRoom.Instance.Config.field)
            : LearnedOpponent.ActiveIn(world) ? ArenaField.Court : GameSession.SessionField;
        // What was built.
        public ArenaField Field { get; private set; }
        bool ForestArena => Arena && ArenaFields.UsesBowl(Field);
        void BuildReplayableArenaArt(float height, ArenaField field)
        {
            HashSet<Transform> keep = new HashSet<Transform>();
            foreach (Transform child in room.transform) keep.Add(child);
            if (field == ArenaField.Kingdom) {
                if (MonolithLook.Enabled) world.Craft.BuildMonolithArena(room.transform, height);
                else world.Craft.BuildKingdomArena(room.transform, height);
            } else if (ArenaFields.UsesBowl(field)) world.Craft.BuildForestArena(room.transform, height);
            else world.Craft.BuildArena(room.transform, height);
            replayArenaArt.Clear();
            foreach (Transform child in room.transform) if (!keep.Contains(child)) replayArenaArt.Add(child);
            replayArenaHeight = height;
            replayArenaField = field;
        }

        // The playback room is separate from this match room. Recreate its floor
        // and boundaries so replayed magic interacts with a visible playing surface
        // rather than a darkened background. Gameplay targets and bounds stay fixed.
        public GameObject CopyReplayArenaVisuals(MatchReplayData data, Transform parent)
        {
            if (!Arena || room == null || data == null || parent == null
                || replayArenaArt.Count == 0
                || replayArenaField != ArenaFields.Clamp(data.field)) return null;
            float expectedHeight = ArenaFields.UsesBowl(replayArenaField)
                ? ForestField.CourtHeight(data.ceiling, data.goalRadius)
                : Mathf.Max(6f, Mathf.Clamp(data.ceiling, 6f, 100f), data.goalRadius * 2f + 1f);
            if (Mathf.Abs(expectedHeight - replayArenaHeight) > 0.001f) return null;
            foreach (Transform original in replayArenaArt)
                if (original == null || original.parent != room.transform) return null;
            Transform copy = ShapeKit.Socket(caa.eei.aoZ(), parent, Vector3.zero);
            try {
                foreach (Transform original in replayArenaArt) {
                    GameObject clone = ShapeKit.CloneGeneratedVisual(original.gameObject, copy);
                    ForestIvy[] ivys = original.GetComponentsInChildren<ForestIvy>(true);
                    ForestIvy[] ivyCopies = clone.GetComponentsInChildren<ForestIvy>(true);
                    for (int i = 0; i < ivyCopies.Length; i++) ivyCopies[i].InitializeReplayCopy(ivys[i]);
                    LanternSwing[] lanterns = original.GetComponentsInChildren<LanternSwing>(true),
                        lanternCopies = clone.GetComponentsInChildren<LanternSwing>(true);
                    for (int i = 0; i < lanternCopies.Length; i++) lanternCopies[i].ResetReplayPose(lanterns[i]);
                }
                foreach (ForestWeather weather in copy.GetComponentsInChildren<ForestWeather>(true)) weather.Initialize(world);
                return copy.gameObject;
            } catch {
                Destroy(copy.gameObject);
                throw;
            }
        }

        Vector3 ArenaSpawn(int seat) {
            // The 1v1 pair lines up by its kickoff formation.
            if (Duel) return Origin + new Vector3(0f, 0.18f, 4f)
                + Teams.KickoffOffset(seat, kickoffTeamSize, kickoffFormation,
                    ForestArena ? ForestField.SpawnOffset : 16f);
            // Teams split along Z, each line spread across X.
            return ForestArena
                ? Origin + new Vector3(0f, 0.18f, 4f + (Teams.TeamOf(seat) == 0 ? -ForestField.SpawnOffset : ForestField.SpawnOffset))
                  + Vector3.right * Teams.SpawnX(seat, ActiveTeamSize)
                : Origin + new Vector3(0f, 0.18f,
                    Teams.TeamOf(seat) == 0 ? -12f : 20f)
                  + Vector3.right * Teams.SpawnX(seat, ActiveTeamSize);
        }

        // The forest trial ground: an oval bowl with a playing plane, two
        // decorated goal rings above it, and the generated dressing around it.
        void BuildForestCourt() {
            DuelGoalRadius = Mathf.Clamp(world.tuning.duelHoopDiameter, 2f, 16f) * 0.5f;
            CourtLook.Plan(Origin, true);

            float height = forestHeight = ForestField.CourtHeight(world.tuning.duelCeilingHeight, DuelGoalRadius);
            for (int player = 0; player < 2; player++) {
                // Each ring faces away from the bowl on the player's own side.
                Vector3 goal = ForestField.Goal(player, DuelGoalRadius);
                Transform frame = new GameObject(caa.eei.aoD() + player).transform;
                frame.SetParent(room.transform, false);
                frame.SetPositionAndRotation(Origin + goal,
                    Quaternion.LookRotation(player == 0 ? Vector3.back : Vector3.forward));
                duelGoalFrames[player] = frame;
                for (int segment = 0; segment < 32; segment++) {
                    float angle = (segment + 0.5f) * Mathf.PI * 2f / 32f;
                    Vector3 radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    GameObject post = Box(caa.eei.aod(), goal + radial * (DuelGoalRadius + 0.12f),
                        new Vector3(0.24f, 0.24f, (DuelGoalRadius + 0.12f) * Mathf.PI * 2f / 32f + 0.04f),
                        world.Craft.GoalEnamel(player), true);
                    post.transform.localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f), Vector3.forward);
                    post.transform.SetParent(frame, true);
                }
                Box(caa.eei.aoE(), goal + new Vector3(0f, DuelGoalRadius + 0.14f, 0f),
                    new Vector3(1.4f, 0.2f, 0.6f), world.Craft.GoalEnamel(player), true).transform.SetParent(frame, true);
                foreach (float side in new float[] {-1f, 1f}) {
                    Box(caa.eei.aoe(), new Vector3(goal.x + side * (DuelGoalRadius + 0.4f), goal.y / 2f, goal.z),
                        new Vector3(0.35f, goal.y, 0.35f), world.stoneLight, true).transform.SetParent(frame, true);
                }
                DressGoal(frame, goal.y, player);
                ApplyHoopMode(frame, goal, player);
            }

            duelInterior = new Bounds(Origin + new Vector3(0f, height / 2f, 4f),
                new Vector3(ForestField.HalfWidth * 2f, height, ForestField.HalfLength * 2f));
            GameObject shell = new GameObject(caa.eei.aoz(), typeof(MeshFilter), typeof(MeshCollider));
            shell.transform.SetParent(room.transform, false);
            Mesh bowl = ArenaMesh.Shell(ForestField.Shape(height), true, 0.003f, 4f, true, caa.eei.aoz());
            shell.GetComponent<MeshFilter>().sharedMesh = bowl;
            shell.GetComponent<MeshCollider>().sharedMesh = bowl;   // barrier and ground both - it is the bowl
            shell.AddComponent<GeneratedMeshCleanup>().mesh = bowl;
            forestBowl = shell.GetComponent<MeshCollider>();
            Material line = Field == ArenaField.Forest ? world.Craft.ForestLine : world.Craft.Inlay;
            Box(caa.eei.aoh(), new Vector3(0f, 0.021f, 4f),
                new Vector3(2f * ForestField.HalfWidth - 11f - 2f,
                    0.016f, 0.14f), line, false);
            ShapeKit.RingMesh(caa.eei.aPA(), room.transform, new Vector3(0f, 0.022f, 4f),
                13f, 0.16f, line, 96).transform.localRotation =
                Quaternion.Euler(90f, 0f, 0f);
            BuildReplayableArenaArt(height, Field);
            if (MonolithLook.Enabled) room.AddComponent<MonolithBackdrop>().Hide(world);
            CourtLife.Build(world, room.transform, height, Field);

            if (world.tuning.HeatResource) {
                foreach (var well in ForestField.Wells(true))
                    if (well.Item2) Basin(well.Item1);
            }
            // The ward ring is drawn on the floor where the ward sphere meets it below each hoop.
            if (world.tuning.GoalWard && world.tuning.wardRadius > 0f) {
                for (int player = 0; player < 2; player++) {
                    Vector3 rel = DuelGoal(player) - Origin;
                    float ward = Mathf.Sqrt(Mathf.Max(0f, world.tuning.wardRadius * world.tuning.wardRadius - rel.y * rel.y));
                    if (ward < 0.5f) continue;
                    GameObject ring = ShapeKit.RingMesh(caa.eei.aoI(), room.transform,
                        new Vector3(rel.x, 0.03f, rel.z), ward, 0.14f, world.Craft.GoalEnamel(player), 64);
                    ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    ring.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            Wells.Clear();
            if (world.tuning.duelSpatialEnergy)
                foreach (var well in ForestField.Wells(true)) Well(well.Item1, well.Item2);
        }

        // ------------------------------------------------------------ Hoop modes --
        // The goal clock. Outside a duel it is the frame time; offline it follows
        // the match, a replica eases toward the server's value, and after the
        // finish it keeps running on from the final reading.
        public float MatchClock {
            get {
                if (!Duel) return Time.time;
                if (Match.Finished) {
                    if (finishedAt < 0f) {
                        finishedAt = Time.time;
                        finishedClock = world.NetworkReplica ? steadyClock : Match.Elapsed;
                    }
                    return finishedClock + (Time.time - finishedAt);
                }
                finishedAt = -1f;
                if (!world.NetworkReplica) return Match.Elapsed;
                // The server owns Match.Elapsed and resyncs it only now and then,
                // so the raw value steps; the local clock is eased toward it.
                bool running = networkClockRunning && !Match.Finished;
                float serverNow = Match.Elapsed + (running ? Mathf.Clamp(Time.time - networkClockAt, 0f, .5f) : 0f);
                if (Time.frameCount != steadyFrame) {
                    steadyFrame = Time.frameCount;
                    if (running) steadyClock += Time.deltaTime;
                    float correction = serverNow - steadyClock;
                    steadyClock = Mathf.Abs(correction) > 0.3f ? serverNow :
                        steadyClock + correction * Mathf.Min(1f, Time.deltaTime * 1.5f);
                }
                return steadyClock;
            }
        }

        // Online rooms read the room's synchronised config; the onboarding match
        // keeps the standard hoops, and everything else uses the chosen mode.
        public HoopMode Hoops => OnlineRoom.Active && OnlineRoom.Instance.Config != null
            ? (HoopMode) Mathf.Clamp(OnlineRoom.Instance.Config.hoops, 0, 2)
            : OnboardingMatch.Pending ? HoopMode.Standard : HoopModes.Selected;

        // The target a ball under each player's command scores toward for the given
        // points, falling back to the regulation hoop.
        public ScoringTarget GoalTarget(int player, int points) {
            foreach (ScoringRing ring in extraRings)
                if (ring != null && ring.player == player && ring.points == points)
                    return new ScoringTarget(ring.Centre, ring.Normal, ring.radius, ring.points, null);
            return new ScoringTarget(DuelGoal(player), DuelGoalNormal(player), DuelGoalRadius, 1, null);
        }

        // Every ring standing for a player this round. The regulation hoop always
        // leads, so goal checks test it first and only then a floater.
        public List<ScoringTarget> DuelTargets(int player) {
            List<ScoringTarget> targets = new List<ScoringTarget>(3);
            Transform frame = Duel && player >= 0 && player < duelGoalFrames.Length ? duelGoalFrames[player] : null;
            targets.Add(new ScoringTarget(DuelGoal(player), DuelGoalNormal(player), DuelGoalRadius, 1,
                frame != null ? frame.GetComponent<PendulumHoop>() : null));
            foreach (ScoringRing ring in extraRings)
                if (ring != null && ring.player == player)
                    targets.Add(new ScoringTarget(ring.Centre, ring.Normal, ring.radius, ring.points, null));
            return targets;
        }

        // Apply (or re-apply) the hoop mode. Rebuilding from the living frame adds
        // no duplicate rings.
        public void RefreshHoops() {
            if (!ForestArena || room == null || Hoops == builtHoops) return;
            extraRings.RemoveAll(r => r == null);
            for (int player = 0; player < duelGoalFrames.Length; player++) {
                Transform frame = duelGoalFrames[player];
                if (frame == null) continue;
                PendulumHoop oldPendulum = frame.GetComponent<PendulumHoop>();
                if (oldPendulum != null) Object.DestroyImmediate(oldPendulum);
                Vector3 centre = ForestField.Goal(player, DuelGoalRadius);
                frame.position = Origin + centre;
                // Switching modes strips the last one's rings off first and stands
                // the posts back up.
                foreach (Transform part in frame) {
                    if (part.name.StartsWith(caa.eei.aPa())) {
                        extraRings.Remove(part.GetComponent<ScoringRing>());
                        Object.Destroy(part.gameObject);
                    } else if (part.name.StartsWith(caa.eei.aoe()))
                        part.gameObject.SetActive(true);
                }
                ApplyHoopMode(frame, centre, player);
            }
            Debug.Log(caa.eei.aPB() + Hoops);
        }

        // The hoop mode, dressed into the regulation frame: the standard goal keeps
        // its own posts, the pendulum lets the ring swing, and the trio adds three
        // floating rings. `goal` is local; the frame sits at the world position it
        // names.
        void ApplyHoopMode(Transform frame, Vector3 goal, int player) {
            builtHoops = Hoops;
            if (builtHoops == HoopMode.Pendulum) {
                // The legs are hidden and the ring lifted; it swings from a pivot
                // above, phased per player. The angle comes from the match clock,
                // so a pause stops it where it is.
                foreach (Transform part in frame) if (part.name.StartsWith(caa.eei.aoe())) part.gameObject.SetActive(false);
                frame.position += Vector3.up * 2.5f;

                PendulumHoop pendulum = frame.gameObject.AddComponent<PendulumHoop>();
                pendulum.rest = frame.position;
                pendulum.pivot = frame.position + Vector3.up * (DuelGoalRadius + 12f);
                pendulum.period = 7f;
                pendulum.amplitude = 38f;
                pendulum.phase = HoopRigs.PendulumPhase(player);
                pendulum.Clock = () => MatchClock;
                pendulum.Place(MatchClock);
            } else if (builtHoops == HoopMode.Trio) {
                // Three floating rings across the hoop's plane, each scoring its own
                // points, on hidden posts and rims.
                Vector3 width = frame.right;
                Material enamel = world.Craft.GoalEnamel(player);
                foreach (var spec in HoopRigs.Trio(DuelGoalRadius)) {
                    float offset = spec.Item1, height = spec.Item2, radius = spec.Item3;
                    int points = spec.Item4;
                    Vector3 centre = frame.position + width * offset + Vector3.up * height;

                    float plane = centre.y - Origin.y;
                    Transform ring = HoopRigs.TrioRing(frame, centre, radius, points, plane,
                        enamel, world.stoneLight, world.Craft.Inlay);
                    ScoringRing trigger = ring.gameObject.AddComponent<ScoringRing>();
                    trigger.points = points;
                    trigger.radius = radius;
                    trigger.player = player;
                    foreach (var hidden in ShapeKit.Box(caa.eei.aoe(), ring, new Vector3(0f,
                        -plane / 2f - (radius + 0.2f) / 2f, 0f),
                        new Vector3(0.3f, plane - radius - 0.2f, 0.3f), world.stoneLight, true).GetComponentsInChildren<Renderer>()) hidden.enabled = false;
                    for (int segment = 0; segment < 16; segment++) {
                        float angle = segment * Mathf.PI * 2f / 16f;
                        Vector3 radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                        GameObject hidden = ShapeKit.Box(caa.eei.aod(), ring, radial * (radius + 0.12f),
                            new Vector3(0.24f, 0.24f, (radius + 0.12f) * Mathf.PI * 2f / 16f + 0.04f),
                            enamel, true);
                        hidden.transform.localRotation = Quaternion.LookRotation(
                            new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f), Vector3.forward);
                        foreach (Renderer renderer in hidden.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
                    }
                    extraRings.Add(trigger);
                }
            }
        }

        // Hide the plain frame's own pieces and build the dressed goal over it.
        void DressGoal(Transform frame, float goalHeight, int player) {
            Material enamel = world.Craft.GoalEnamel(player);
            foreach (Renderer renderer in frame.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            GoalVisual.Build(frame, DuelGoalRadius, goalHeight, enamel, world.stoneLight, true);
        }

        public bool ForestStone(out float height) {
            height = forestHeight;
            return ForestArena && room != null;
        }

        // The live shell for certain tests: its curved profile, the bowl collider
        // and the landing floor.
        public bool ArenaShell(out ArenaShape shape, out Collider bowl, out Collider floor) {
            bool built = ForestArena && room != null && forestBowl != null;
            shape = built ? ForestField.Shape(forestHeight) : default(ArenaShape);
            bowl = forestBowl;
            floor = built ? landingFloor : null;
            return built;
        }

        // Keep an inside point within the bowl shell, margin away from the stone.
        Vector3 ContainForest(Vector3 point, float margin) =>
            Origin + ForestField.Contain(point - Origin, margin, forestHeight);
    }
}
