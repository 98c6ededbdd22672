/*
 * Turns a recorded goal or save into a scripted replay cinematic. Scene finds the goal plane, the
 * moment the ball crosses it, and the bounds of that round. Plan then lays out three windows
 * backward from the crossing: build-up, follow, and a slow-motion goal shot. For each window it
 * picks a camera variant through a seeded shuffle that is checked against sampled clearance.
 * GoalReplayGate decides how long a round stays held for local and remote seats, and
 * GoalReplayVote turns skip bitmasks into counts and button text. The remaining classes persist
 * the replay toggle, format speeds and build goal geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Carries data from Scene into Plan, with all times in replay seconds; earliest and latest
    /// bound the round, and Scene leaves playerPerspective, cameraSeat and extraLead at their
    /// defaults.
    /// </summary>
    public struct GoalReplayScene
    {
        public float eventTime;
        public float earliest;
        public float latest;
        public int featured;
        public Vector3 goalCenter;
        public Vector3 goalNormal;
        public int seed;
        public int width;
        public int height;
        public int fps;
        public bool playerPerspective;
        public int cameraSeat;
        public float extraLead;
        public bool save;
    }

    /// <summary>Editable, event-relative script for the cinematic deliverable.</summary>
    public static class GoalReplayDirector
    {
        /// <summary>
        /// Span given to the build-up window before the follow window; Plan lengthens it by the
        /// scene's extraLead, which is clamped to 0–15.
        /// </summary>
        public const float MaxLead = 2.6f;
        /// <summary>
        /// Length of the follow window, and also the floor Plan will not trim the goal shot below.
        /// </summary>
        public const float FollowSeconds = 1.2f;
        public const float SlowMotionSeconds = 2.7f;
        /// <summary>
        /// Local shot time, in seconds into the slow-motion goal shot, at which the crossing should
        /// appear.
        /// </summary>
        public const float CrossingAt = 1f;
        public const float MinShot = 0.35f;
        public const float EndingHoldSeconds = 0.8f;
        public const float MaxDuration = 22.3f;
        /// <summary>
        /// Number of poses ClearSamples tests per shot; it divides by Samples - 1, so this must
        /// stay at least 2.
        /// </summary>
        public const int Samples = 7;

        public static readonly string[] BuildUpShots = { "rail_side", "spectator_side", "cinematic_dutch" };
        public static readonly string[] FollowShots = { "chase_follow", "rail_is_goal", "spectator_behind" };
        public static readonly string[] GoalShots = { "goal_front", "cinematic_sweep", "chase_flank" };

        /// <summary>
        /// Returns a fresh array on each call, so CrossingShot can filter its copy without
        /// affecting other callers; speed drops from 1 to 0.22 by 0.4 s, holds until 1.9 s, then
        /// recovers to 0.9 at 2.5 s.
        /// </summary>
        public static CinematicSpeedKey[] SlowMotion() => new[]
        {
            new CinematicSpeedKey { time = 0f, speed = 1f, ease = "smoothStep" },
            new CinematicSpeedKey { time = 0.4f, speed = 0.22f, ease = "smooth" },
            new CinematicSpeedKey { time = 1.9f, speed = 0.22f, ease = "smoothStep" },
            new CinematicSpeedKey { time = 2.5f, speed = 0.9f, ease = "smooth" },
        };

        /// <summary>
        /// Applies FNV-1a to the UTF-16 chars of matchId, treating null as empty, then folds in the
        /// event index scaled by a fixed multiplier with one more FNV step; masking the sign bit
        /// makes the result non-negative and the same for the same inputs.
        /// </summary>
        public static int Seed(string matchId, int eventIndex)
        {
            unchecked
            {
                uint hash = 2166136261;
                string text = matchId ?? string.Empty;
                for (int i = 0; i < text.Length; i++) { char c = text[i]; hash = (hash ^ c) * 16777619u; }
                hash = (hash ^ (uint)(eventIndex * -1640531527)) * 16777619u;
                return (int)(hash & int.MaxValue);
            }
        }

        /// <summary>
        /// Builds a synthetic id from the field and round and uses the goal count as the index, so
        /// live replays get repeatable seeds without a match id.
        /// </summary>
        public static int LiveSeed(ArenaField field, uint round, int totalGoals) =>
            Seed("LIVE-" + ((int)field) + "-" + round, totalGoals);

        public static void Goal(MatchReplayData data, int scorer, out Vector3 center, out Vector3 normal)
        {
            // Maps a seat to its team first; team 0 scores into the goal whose normal is back
            // (-z), team 1 into the one facing forward.
            scorer = Teams.TeamOf(scorer);
            center = ArenaFields.UsesBowl(ArenaFields.Clamp(data.field))
                ? ForestField.Goal(scorer, data.goalRadius)
                : new Vector3(0f, data.goalRadius + .4f, scorer == 0 ? 28f : -20f);
            normal = scorer == 0 ? Vector3.back : Vector3.forward;
        }

        /// <summary>
        /// Scans frame pairs from window seconds before around to 0.75 s after it. It keeps only
        /// pairs in the same round where the ember goes from in front of the plane (da &gt; 0) to
        /// on or behind it. Example: da = 0.6 and db = -0.2 give fraction 0.75, so the crossing
        /// time is three quarters of the way from a to b. Crossings lying more than radius + 1 from
        /// the centre within the plane are rejected. It returns the crossing closest to around, or
        /// around itself if none qualifies.
        /// </summary>
        public static float FindCrossing(MatchReplayData data, Vector3 center, Vector3 normal, float radius, float around, float window = 2.5f)
        {
            float best = float.NaN;
            for (int i = data.FrameAt(Mathf.Max(0f, around - window)); i + 1 < data.frames.Count && data.frames[i].time <= around + .75f; i++)
            {
                MatchFrame a = data.frames[i], b = data.frames[i + 1];
                if (a.round != b.round) continue;
                float da = Vector3.Dot(a.ember - center, normal), db = Vector3.Dot(b.ember - center, normal);
                if (da <= 0f || db > 0f) continue;
                float fraction = da / (da - db);
                Vector3 crossing = Vector3.Lerp(a.ember, b.ember, fraction);
                if (Vector3.ProjectOnPlane(crossing - center, normal).magnitude > radius + 1f) continue;
                float time = Mathf.Lerp(a.time, b.time, fraction);
                if (float.IsNaN(best) || Mathf.Abs(time - around) < Mathf.Abs(best - around)) best = time;
            }
            return float.IsNaN(best) ? around : best;
        }

        /// <summary>
        /// Walks outward from the frame at time while the round number matches, and returns the
        /// first and last frame times of that contiguous run; frames must be non-empty.
        /// </summary>
        public static void RoundRange(MatchReplayData data, float time, out float earliest, out float latest)
        {
            int i = data.FrameAt(time);
            uint round = data.frames[i].round;
            int start = i, end = i;
            while (start > 0 && data.frames[start - 1].round == round) start--;
            while (end + 1 < data.frames.Count && data.frames[end + 1].round == round) end++;
            earliest = data.frames[start].time; latest = data.frames[end].time;
        }

        public static GoalReplayScene Scene(MatchReplayData data, ReplayHighlight highlight, int index, int width = 1920, int height = 1080, int fps = 60)
        {
            // For a save the ball is kept out of the opponent's goal (1 - player), so no crossing
            // exists and the highlight time is used as is.
            bool save = highlight.kind == "savedGoal";
            Goal(data, save ? 1 - highlight.player : highlight.player, out Vector3 center, out Vector3 normal);
            float around = save ? highlight.time : FindCrossing(data, center, normal, data.goalRadius, highlight.time);
            RoundRange(data, around, out float earliest, out float latest);
            return new GoalReplayScene
            {
                eventTime = around, earliest = earliest, latest = latest,
                featured = highlight.player, goalCenter = center, goalNormal = normal,
                seed = Seed(data.report?.id, index), width = width, height = height, fps = fps, save = save,
            };
        }

        public static ReplayCinematic Plan(MatchReplayData data, GoalReplayScene scene,
            Func<Vector3, Vector3> contain = null, Func<Vector3, Vector3, bool> clear = null)
        {
            if (data == null || data.frames.Count < 2) throw new ArgumentException("A bounded replay has no frames.");
            // Narrows the scene's bounds to the frames actually present; goalTime is then clamped
            // inside them.
            scene.earliest = Mathf.Max(scene.earliest, data.frames[0].time);
            scene.latest = Mathf.Min(scene.latest, data.Duration);
            float goalTime = Mathf.Clamp(scene.eventTime, scene.earliest, scene.latest);
            // Random draws happen in a fixed order: the side first, then the build-up, follow and
            // goal Select shuffles. Reordering them changes every later choice for the same seed.
            var rng = new System.Random(scene.seed);
            float side = rng.Next(2) == 0 ? -1f : 1f;
            bool portrait = scene.height > scene.width;
            // Flattens the goal normal to horizontal; a near-vertical normal would normalise to a
            // short or zero vector, so it falls back to back.
            Vector3 normal = Vector3.ProjectOnPlane(scene.goalNormal, Vector3.up).normalized;
            if (normal.sqrMagnitude < .5f) normal = Vector3.back;
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;

            string scorer = scene.featured == 1 ? "scorer" : "scorerFace";
            string scorerAction = scene.featured == 1 ? "cheer" : "falter";
            // Stamps the featured seat on every shot. In portrait only, it swaps cheer and falter
            // subjects for the ball and widens each key, multiplying fov by 1.5 (capped at 100)
            // and radius by 1.25 (capped at 150). For example, fov 62 becomes 93. It mutates the
            // keys in place.
            Func<CinematicShot, CinematicShot> seatify = shot => { shot.featuredSeat = scene.featured; if (!portrait) return shot; if (shot.subject == "falter" || shot.subject == "cheer") shot.subject = "ball"; foreach (var key in shot.keys) { key.fov = Mathf.Min(100f, key.fov * 1.5f); key.radius = Mathf.Min(150f, key.radius * 1.25f); } return shot; };

            // Exists only to map local shot time to replay time under the slow-motion curve; it
            // never becomes part of the output.
            CinematicShot ta = new CinematicShot { speed = SlowMotion(), duration = SlowMotionSeconds };
            // Chooses the start so that CrossingAt seconds into the slowed shot lands on goalTime,
            // but never before the round starts.
            float c0 = goalTime - ta.ReplayTime(CrossingAt);
            if (c0 < scene.earliest) c0 = scene.earliest;
            float cDuration = SlowMotionSeconds;
            // Trims the goal shot in 0.05 s steps, stopping at FollowSeconds, until its replay
            // span ends by the round end; if it still overruns, the start is shifted back instead.
            while (cDuration > FollowSeconds && c0 + ta.ReplayTime(cDuration) > scene.latest)
                cDuration -= .05f;
            if (c0 + ta.ReplayTime(cDuration) > scene.latest) c0 = Mathf.Max(scene.earliest, scene.latest - ta.ReplayTime(cDuration));
            // The windows chain backward: follow ends where the goal shot starts, and build-up
            // ends where follow starts, each clamped to the round start.
            float b1 = c0, b0 = Mathf.Max(scene.earliest, b1 - FollowSeconds);
            float a1 = b0, lead = Mathf.Clamp(scene.extraLead, 0f, 15f), a0 = Mathf.Max(scene.earliest, a1 - MaxLead - lead);
            // These lambdas capture b0 as a variable, so the widened b0 assigned in the else
            // branch below is what follow sees.
            Func<string, CinematicShot> buildUp = name => seatify(BuildUpShot(name, data, a0, a1, scorerAction, normal, scene.goalCenter, side));
            Func<string, CinematicShot> follow = name => seatify(FollowShot(name, data, b0, b1, scorer, scene.featured, scene.goalCenter, side));
            Func<string, CinematicShot> goalShot = name => seatify(CrossingShot(name, data, c0, cDuration, scene.goalCenter, normal, across, side));
            var shots = new List<CinematicShot>();
            // When the player's own view is requested, one recorded shot spanning a0..b1 replaces
            // both build-up and follow; it comes back null if the span is too short or a pose is
            // unrecorded, which falls through to scripted shots.
            var recorded = scene.playerPerspective ? RecordedShot(data, a0, b1, scene.cameraSeat) : null;
            if (recorded != null) shots.Add(recorded);
            else
            {
                // A build-up shorter than EndingHoldSeconds is dropped, and its span is given to
                // the follow window instead.
                if (a1 - a0 >= EndingHoldSeconds) shots.Add(Select(BuildUpShots, rng, buildUp, data, contain, clear));
                else b0 = Mathf.Max(scene.earliest, b1 - FollowSeconds - (a1 - a0));
                if (b1 - b0 >= MinShot) shots.Add(Select(FollowShots, rng, follow, data, contain, clear));
            }
            var goal = Select(GoalShots, rng, goalShot, data, contain, clear);
            shots.Add(goal);
            // 2.699 sits just under SlowMotionSeconds to absorb float error. A trimmed goal shot
            // gets a frozen hold at its final camera pose, with speed 0 and starting from the goal
            // shot's last replay time.
            if (cDuration < 2.699f)
            {
                var hold = goal.CameraAt(goal.duration);
                hold.time = 0f;
                shots.Add(new CinematicShot
                {
                    name = "finale_hold", camera = goal.camera, subject = goal.subject,
                    featuredSeat = goal.featuredSeat, replayFrom = goal.ReplayTime(goal.duration),
                    duration = EndingHoldSeconds, speed = new[] { new CinematicSpeedKey { time = 0f, speed = 0f } },
                    keys = new[] { hold },
                });
            }
            // Any fps other than 30 is written as 60.
            return new ReplayCinematic { width = scene.width, height = scene.height, fps = scene.fps == 30 ? 30 : 60, shots = shots.ToArray() };
        }

        public static CinematicShot RecordedShot(MatchReplayData data, float from, float to, int seat)
        {
            if (to - from < MinShot) return null;
            // Samples 24 keys per second, with at least 1 interval and at most 510. Example: 3.5 s
            // gives 84 intervals and 85 keys.
            int samples = Mathf.Clamp(Mathf.CeilToInt((to - from) * 24f), 1, 510);
            var keys = new CinematicCameraKey[samples + 1];
            for (int k = 0; k <= samples; k++)
            {
                float local = (to - from) * k / samples, replay = from + local;
                int i = data.FrameAt(replay);
                MatchFrame a = data.frames[i], b = data.frames[Mathf.Min(i + 1, data.frames.Count - 1)];
                ReplayCameraPose ca = a.Camera(seat), cb = b.Camera(seat);
                // The whole shot is abandoned if the earlier frame lacks a recorded pose; a
                // missing later pose just reuses the earlier one.
                if (!ca.recorded) return null;
                if (!cb.recorded) cb = ca;
                float blend = a.BlendTo(b, replay);
                Vector3 p = Vector3.Lerp(ca.position, cb.position, blend);
                Quaternion r = Quaternion.Slerp(ca.rotation, cb.rotation, blend);
                keys[k] = new CinematicCameraKey
                {
                    time = local, position = p, target = p + r * Vector3.forward * 10f,
                    fov = Mathf.Lerp(ca.fieldOfView, cb.fieldOfView, blend), roll = Mathf.DeltaAngle(0f, r.eulerAngles.z),
                    moveEase = "smooth", zoomEase = "smooth",
                };
            }
            return new CinematicShot { name = "recorded_view", camera = "rail", subject = "rail", featuredSeat = seat,
                replayFrom = from, duration = to - from, keys = keys };
        }

        /// <summary>Tries shuffled shots until one is clear for its entire sampled window. If all fail, the best
        /// scored candidate is still returned.</summary>
        static CinematicShot Select(string[] names, System.Random rng, Func<string, CinematicShot> build, MatchReplayData data,
            Func<Vector3, Vector3> contain, Func<Vector3, Vector3, bool> clear)
        {
            var ordered = new List<string>(names);
            // Fisher–Yates shuffle, consuming names.Length - 1 draws from rng. Because a shot is
            // returned as soon as it clears all Samples, ties for the best count keep the earlier
            // candidate.
            for (int i = ordered.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (ordered[i], ordered[j]) = (ordered[j], ordered[i]); }
            CinematicShot best = null; int bestClears = -1;
            foreach (string name in ordered)
            {
                var shot = build(name);
                int clears = ClearSamples(shot, data, contain, clear);
                if (clears == Samples) return shot;
                if (clears > bestClears) { best = shot; bestClears = clears; }
            }
            return best;
        }

        /// <summary>Number of uniformly sampled camera poses with real separation, an anchor clear of both
        /// body centres, and clear sight to the target.</summary>
        public static int ClearSamples(CinematicShot shot, MatchReplayData data,
            Func<Vector3, Vector3> contain, Func<Vector3, Vector3, bool> clear)
        {
            int clears = 0;
            for (int i = 0; i < Samples; i++)
            {
                // Samples evenly from 0 to duration inclusive; with 7 samples the times are 0,
                // 1/6, …, 6/6 of the shot.
                float local = shot.duration * i / (Samples - 1);
                CinematicFraming.Subjects(data, shot.ReplayTime(local), out Vector3 blue, out Vector3 orange, out Vector3 ball, shot.featuredSeat);
                CinematicFraming.Pose(shot, shot.CameraAt(local), blue, orange, ball, contain, out Vector3 position, out Vector3 target);
                // Rejects poses within 2.2 of either body centre raised 1 unit. A pose also needs
                // more than 0.5 between camera and target, and to pass clear, which a null
                // callback always does.
                bool back = Vector3.Distance(position, blue + Vector3.up) < 2.2f || Vector3.Distance(position, orange + Vector3.up) < 2.2f;
                if ((position - target).sqrMagnitude > .25f && !back && (clear == null || clear(position, target)))
                    clears++;
            }
            return clears;
        }

        /// <summary>
        /// Horizontal heading in degrees, with +z as 0 and +x as 90; a vertical or zero vector
        /// yields 0.
        /// </summary>
        static float Yaw(Vector3 direction) { direction.y = 0f; return direction.sqrMagnitude < .0001f ? 0f : Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg; }

        /// <summary>
        /// Sets only time, fov and easing; callers fill either a fixed position or orbit yaw,
        /// radius and height.
        /// </summary>
        static CinematicCameraKey Key(float time, float fov, string ease = "smooth") => new CinematicCameraKey { time = time, fov = fov, moveEase = ease, zoomEase = ease };

        static CinematicShot Shot(string name, string camera, string subject, float from, float duration)
        {
            CinematicShot t = new CinematicShot();
            t.name = name;
            t.camera = camera; t.subject = subject;
            t.replayFrom = from; t.duration = duration;
            // A single key at speed 1, so the shot plays in real time unless replaced.
            t.speed = new[] { new CinematicSpeedKey { time = 0f, speed = 1f, ease = "smooth" } };
            return t;
        }

        static CinematicShot BuildUpShot(string name, MatchReplayData data, float from, float to, string subject, Vector3 normal, Vector3 goalCenter, float side)
        {
            float duration = to - from;
            // The focus point is taken at both ends of the window with seat -1; the subject here
            // is Plan's cheer or falter action.
            CinematicFraming.Subjects(data, from, out Vector3 blue, out Vector3 orange, out Vector3 ball, -1);
            Vector3 start = CinematicFraming.Focus(subject, blue, orange, ball);
            CinematicFraming.Subjects(data, to, out blue, out orange, out ball, -1);
            Vector3 end = CinematicFraming.Focus(subject, blue, orange, ball);
            CinematicShot shot = Shot(name, "pitchSide", subject, from, duration);
            // Heading opposite the goal normal, used as the base yaw for the orbiting spectator
            // variant.
            float behind = Yaw(-normal);
            if (name == "rail_side")
            {
                shot.camera = "rail";
                shot.keys = new[]
                {
                    Key(0f, 52f, "smoothStep"),
                    Key(duration, 46, "smoothStep"),
                };
                // Rail camera at x = ±17, tracking the focus along z from 3 units behind it while
                // dropping from height 10 to 9.
                shot.keys[0].position = new Vector3(side * 17f, 10f, start.z - 3f);
                shot.keys[1].position = new Vector3(side * 17f, 9f, end.z - 3f);
            }
            else if (name == "spectator_side")
            {
                shot.keys = new[]
                {
                    Key(0f, 56f, "smoothStep"),
                    Key(duration, 50, "smoothStep"),
                };
                shot.keys[0].yaw = behind + side * 40f; shot.keys[0].radius = 15f; shot.keys[0].height = 7f;
                shot.keys[1].yaw = behind + side * 15f; shot.keys[1].radius = 13f; shot.keys[1].height = 6f;
            }
            else
            {
                shot.camera = "rail";
                shot.keys = new[]
                {
                    Key(0f, 50f, "smoothStep"),
                    Key(duration, 38, "smoothStep"),
                };
                // Fixed near the goal at height 7: 2.5 back along the normal and 3 to the side,
                // then pushed 1.5 along the normal while fov narrows from 50 to 38.
                shot.keys[0].position = new Vector3(goalCenter.x, 7f, goalCenter.z) - normal * 2.5f + Vector3.Cross(Vector3.up, normal) * side * 3f;
                shot.keys[1].position = shot.keys[0].position + normal * 1.5f;
            }
            return shot;
        }

        static CinematicShot FollowShot(string name, MatchReplayData data, float from, float to, string subject, int featured, Vector3 goalCenter, float side)
        {
            float duration = to - from;
            CinematicFraming.Subjects(data, from, out Vector3 blue, out Vector3 orange, out Vector3 ball, featured);
            Vector3 player = featured == 1 ? orange : blue;
            CinematicShot shot = Shot(name, "pitchSide", subject, from, duration);
            if (name == "rail_is_goal")
            {
                shot.subject = "ball";
                // Aims along the ball's motion over the next 0.3 s, or to the window end if that
                // is sooner; if the ball moves less than 0.1, it aims at the goal instead.
                CinematicFraming.Subjects(data, Mathf.Min(to, from + .3f), out _, out _, out Vector3 punch, -1);
                Vector3 forward = punch - ball;
                float yaw = forward.sqrMagnitude > .01f ? Yaw(punch - ball) : Yaw(goalCenter - ball);
                shot.keys = new[]
                {
                    Key(0f, 62f, "smoothStep"),
                    Key(duration, 58f, "smoothStep"),
                };
                shot.keys[0].yaw = yaw; shot.keys[0].radius = 5.5f; shot.keys[0].height = 1.6f;
                shot.keys[1].yaw = yaw + side * 10f; shot.keys[1].radius = 4.8f; shot.keys[1].height = 1.3f;
            }
            else if (name == "spectator_behind")
            {
                // Starts 80° off the player-to-goal heading and swings 15° back toward it.
                float yaw = Yaw(goalCenter - player) + side * 80f;
                shot.keys = new[] { Key(0f, 55f, "smoothStep"), Key(duration, 52, "smoothStep") };
                shot.keys[0].yaw = yaw; shot.keys[0].radius = 7.5f; shot.keys[0].height = 1.8f;
                shot.keys[1].yaw = yaw - side * 15f; shot.keys[1].radius = 7f; shot.keys[1].height = 1.6f;
            }
            else
            {
                // The chase variant orbits close to the player-to-goal heading, closing from
                // radius 6.5 to 5.5.
                float yaw = Yaw(goalCenter - player);
                shot.keys = new[]
                {
                    Key(0f, 62f, "smoothStep"),
                    Key(duration, 60, "smoothStep"),
                };
                shot.keys[0].yaw = yaw + side * 12f; shot.keys[0].radius = 6.5f; shot.keys[0].height = 2.4f;
                shot.keys[1].yaw = yaw; shot.keys[1].radius = 5.5f; shot.keys[1].height = 2.1f;
            }
            return shot;
        }

        static CinematicShot CrossingShot(string name, MatchReplayData data, float from, float duration, Vector3 goalCenter, Vector3 normal, Vector3 across, float side)
        {
            CinematicShot t = Shot(name, "rail", "ball", from, duration);
            t.speed = SlowMotion();
            CinematicSpeedKey[] overflow = t.speed;
            // A trimmed goal shot keeps only the speed keys before its end. For example, a
            // duration of 2.0 drops the 2.5 s key and leaves 0, 0.4 and 1.9.
            if (overflow[overflow.Length - 1].time >= duration)
                t.speed = System.Array.FindAll(t.speed, k => k.time < duration);
            if (name == "cinematic_sweep")
            {
                CinematicCameraKey k0 = Key(0f, 56f, "smoothStep");
                // Sweep starts 4.5 behind the plane against the normal, slightly to one side, and
                // drifts 0.8 further back.
                k0.position = goalCenter - normal * 4.5f + across * side * 1.2f + Vector3.up * .3f;
                CinematicCameraKey k1 = Key(duration, 50, "smoothStep");
                k1.position = k0.position - normal * .8f;
                t.keys = new[] { k0, k1 };
            }
            else if (name == "chase_flank")
            {
                t.camera = "pitchSide";
                // The flank orbit is centred on the ball's heading to the goal at the shot start,
                // swinging from 35° to 105° off it.
                CinematicFraming.Subjects(data, from, out Vector3 _, out Vector3 _, out Vector3 punch, -1);
                float yaw = Yaw(goalCenter - punch);
                CinematicCameraKey k0 = Key(0f, 54f, "smoothStep");
                k0.yaw = yaw + side * 35f; k0.radius = 4.2f; k0.height = .7f;
                CinematicCameraKey k1 = Key(duration, 48, "smoothStep");
                k1.yaw = yaw + side * 105f; k1.radius = 3.6f; k1.height = .9f;
                t.keys = new[] { k0, k1 };
            }
            else
            {
                CinematicCameraKey k0 = Key(0f, 52f, "smoothStep");
                // Front view sits 7 along the normal from the goal's ground point, 3.5 to the side
                // at height 0.9, easing 0.6 outward while fov tightens to 36.
                k0.position = new Vector3(0f, .9f, 0f) + Vector3.ProjectOnPlane(goalCenter, Vector3.up) + normal * 7f + across * side * 3.5f;
                CinematicCameraKey k1 = Key(duration, 36, "smoothStep");
                k1.position = k0.position + normal * .6f;
                t.keys = new[] { k0, k1 };
            }
            return t;
        }
    }

    /// <summary>
    /// Holds the post-goal replay for one armed round until local and required remote seats release
    /// it, or a deadline passes. Remote marks are kept as seat bitmasks tagged with the round they
    /// arrived for.
    /// </summary>
    public sealed class GoalReplayGate
    {
        public const float MaxHoldSeconds = 24.8f;

        public bool Armed { get; private set; }
        public uint Round { get; private set; }
        public bool LocalDone { get; private set; }
        public bool LocalSkip { get; private set; }
        int requiredMask;
        int doneMask, skipMask;
        float deadline;
        uint marksRound;
        bool marksAny;

        /// <summary>
        /// Yields the mask only when armed and the stored marks belong to the armed round, so marks
        /// from another round never release a hold.
        /// </summary>
        int ForArmedRound(int mask) => !Armed ? 0 : !marksAny || marksRound != Round ? 0 : mask;
        public int RemoteReleasedSeats => ForArmedRound(doneMask | skipMask) & requiredMask;
        public int RemoteSkipSeats => ForArmedRound(skipMask) & requiredMask;
        public bool RemoteRequired => requiredMask != 0;
        public int RequiredRemoteSeats => requiredMask;

        /// <summary>
        /// With no remote seats required, the remote side is treated as already done.
        /// </summary>
        public bool RemoteDone => !RemoteRequired || RemoteReleasedSeats == requiredMask;

        /// <summary>
        /// Maps the boolean form to requiring only seat 1's bit, with the full 15 s lead.
        /// </summary>
        public void Arm(uint round, float now, float resetDelay, bool remoteRequired) => Arm(round, now, resetDelay, remoteRequired ? Teams.Bit(1) : 0, 15f);

        public void Arm(uint round, float now, float resetDelay, int remoteSeats, float extraLead = 15f)
        {
            Armed = true; Round = round; LocalDone = LocalSkip = false;
            requiredMask = remoteSeats;
            // Arm leaves remote marks untouched, so marks that arrive early for this round still
            // count. The hold lasts MaxHoldSeconds after resetDelay, minus however far extraLead
            // falls short of 15. Example: extraLead 5 gives 24.8 - 10 = 14.8 s.
            deadline = now + resetDelay + (MaxHoldSeconds - (15f - Mathf.Clamp(extraLead, 0f, 15f)));
        }

        public void MarkLocalDone() { if (Armed) LocalDone = true; }
        public void MarkLocalSkip() { if (Armed) LocalSkip = true; }

        public void MarkRemoteDone(uint round, int seat = 1) { Mark(round, seat, false); }
        public void MarkRemoteSkip(uint round, int seat = 1) { Mark(round, seat, true); }
        void Mark(uint round, int seat, bool skip)
        {
            // Drops seats outside 0–5, marks for which NetworkProtocol.Newer reports the armed
            // round as newer, and marks older than those already stored; a mark for a different
            // round resets both masks before its bit is set.
            if (seat < 0 || seat >= 6 || Armed && NetworkProtocol.Newer(Round, round)) return;
            if (marksAny && NetworkProtocol.Newer(marksRound, round)) return;
            if (!marksAny || marksRound != round) { doneMask = skipMask = 0; }
            marksAny = true; marksRound = round;
            if (skip) skipMask |= Teams.Bit(seat); else doneMask |= Teams.Bit(seat);
        }
        /// <summary>
        /// Removes disconnected seats from the required set, so they can no longer keep the hold
        /// open.
        /// </summary>
        public void RetainRemoteSeats(int connectedMask) => requiredMask &= connectedMask;

        /// <summary>
        /// Holds while armed and either the local side has not finished or skipped, or the remote
        /// side is not done, and the deadline is still more than 0.0001 s away.
        /// </summary>
        public bool Holds(float now) => Armed && (!LocalDone && !LocalSkip || !RemoteDone) && deadline - now > .0001f;

        /// <summary>
        /// RemoteDone counts done as well as skip seats, so remote seats that simply finished also
        /// satisfy this.
        /// </summary>
        public bool EveryoneSkipped => Armed && LocalSkip && RemoteDone;

        public bool WaitingForRemote => Armed && LocalDone && !RemoteDone;

        /// <summary>
        /// Remote masks and the required set survive Clear; the next Arm or a mark for a new round
        /// replaces them.
        /// </summary>
        public void Clear() { Armed = false; LocalDone = LocalSkip = false; }
    }

    public static class GoalReplayVote
    {
        public static int Count(int mask)
        {
            int count = 0;
            // Clears the lowest set bit on each pass, so the loop runs once per set bit; for
            // example, 0b1011 takes 3 passes.
            for (; mask != 0; mask &= mask - 1) count++;
            return count;
        }
        /// <summary>
        /// False for an empty voter set, even though every one of its (zero) voters has skipped.
        /// </summary>
        public static bool Everyone(int voters, int skips) => voters != 0 && (skips & voters) == voters;

        public static string Label(bool voted, int voters, int skips, int localSeat, bool known, Func<int, string> name)
        {
            // Skip bits from seats that are not voters are ignored in every count below.
            skips &= voters;
            int count = Count(voters), skipped = Count(skips);
            if (!voted)
            {
                // Before voting, the tally appears only when names are known, another seat is
                // skipping and there is more than one voter; otherwise the plain Skip label is
                // shown.
                int othersSkipping = Count(skips & ~Teams.Bit(localSeat));
                return known && othersSkipping > 0 && count > 1 ? "All remaining " + skipped + " of " + count + " skipped · Cancel" : "Skip";
            }
            if (!known) return "Skipped · names pending";
            // Voters who have not skipped, excluding the local seat. Example: voters 0b0111, skips
            // 0b0011 and local seat 0 leave 0b0100, so seat 2 is named.
            int withheld = voters & ~skips & ~Teams.Bit(localSeat);
            if (Count(withheld) == 1)
            {
                int peer = 0;
                while ((withheld & Teams.Bit(peer)) == 0) peer++;
                string peerName = bounded(name != null ? name(peer) : null);
                if (peerName.Length > 0) return "Cancel skip (waiting for " + peerName + ")";
            }
            // Shows at least 1 skipped, since the local player has voted even if their bit is not
            // in skips yet.
            return Mathf.Max(1, skipped) + " of " + count + " skipped · Cancel";
        }

        /// <summary>
        /// Trims the name; one longer than 16 characters keeps its first 15, trimmed again, plus an
        /// ellipsis.
        /// </summary>
        static string bounded(string value) { value = (value ?? string.Empty).Trim(); return value.Length > 16 ? value.Substring(0, 15).TrimEnd() + "…" : value; }
    }

    public static class GoalReplayPreference
    {
        public const string Key = "Syrinor.GoalReplays.v1";
        /// <summary>
        /// When set, this value wins over anything stored in PlayerPrefs.
        /// </summary>
        public static bool? Override;
        /// <summary>
        /// Batch mode or the --syrinor-cli argument makes the setting in-memory only: it defaults
        /// to enabled, and writes go to Override rather than PlayerPrefs.
        /// </summary>
        static bool Ephemeral => Application.isBatchMode || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--syrinor-cli") >= 0;
        public static bool Enabled
        {
            // A missing key reads as 1, so replays start enabled.
            get => Override ?? (Ephemeral || PlayerPrefs.GetInt(Key, 1) != 0);
            set
            {
                if (Ephemeral) Override = value;
                else { PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); CloudSettings.NotifyChanged(); }
            }
        }
    }

    public static class GoalSpeedText
    {
        /// <summary>
        /// Non-finite speeds become 0 and negative ones are clamped to 0. The value is converted at
        /// 2.2369363 mph or 3.6 km/h per m/s and rounded to a whole number in the current culture.
        /// Example: 10 m/s gives "22 mph" or "36 km/h".
        /// </summary>
        public static string Format(float metresPerSecond, bool mph) =>
            ((float.IsFinite(metresPerSecond) ? Mathf.Max(0f, metresPerSecond) : 0f) *
            (mph ? 2.2369363f : 3.6f)).ToString("0", CultureInfo.CurrentCulture) + (mph ? " mph" : " km/h");
    }

    public static class GoalVisual
    {
        public static void Build(Transform frame, float apertureRadius, float goalHeight, Material enamel, Material stone,
            bool posts = true)
        {
            // The rim sits 0.12 outside the aperture radius, and the posts stand a further 0.34
            // out on each side along x.
            float outer = apertureRadius + .12f;
            ShapeKit.Torus("goal/bold/outer-rim", frame, Vector3.zero, outer, .17f, enamel, 72, 12);
            if (!posts) return;
            foreach (float side in new[] { -1f, 1f })
            {
                float x = side * (outer + .34f);
                ShapeKit.Frustum("goal/bold/footing", frame, new Vector3(x, -goalHeight, 0f), .62f, .5f, .32f, stone, 8);
                // Starts 0.32 above the footing's base, matching the footing's 0.32 argument, and
                // takes goalHeight - 0.32 as its own so the stack spans from -goalHeight up to the
                // rim's level.
                ShapeKit.Frustum("goal/bold/planting", frame, new Vector3(x, -goalHeight + .32f, 0f), .3f, .19f, goalHeight - .32f, stone, 8);
                ShapeKit.Frustum("goal/bold/cold-forged-clamp", frame, new Vector3(x, -.28f, 0f), .27f, .27f, .2f, enamel, 8);
                ShapeKit.Frustum("goal/bold/post-cap", frame, new Vector3(x, 0f, 0f), .24f, .05f, .32f, stone, 8);
            }
        }
    }
}
