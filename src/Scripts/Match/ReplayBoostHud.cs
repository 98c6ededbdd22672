/*
 * Holds the replay presentation pieces. These are a HUD for each player's boost in the viewed
 * frame, checks and interpolation for replayed joint and limb poses, and a scripted cinematic
 * built from timed shots with speed and camera keys. Ease curves and their integrals turn speed
 * keys into replay time, and framing helpers place the camera. The cinematic flow is: Validate the
 * script against the replay length, use At to find the shot for an output time, ReplayTime to map
 * it into the replay, CameraAt to blend camera keys, then Subjects and Pose to position the
 * camera. Small helpers for menu colors, button hints and drawn transport icons follow.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>
    /// Each LateUpdate pulls the viewer through Source and writes per-seat boost into parallel
    /// arrays indexed by seat. Values, Fills and Names must be at least as long as Rows, and Panels
    /// and Footnotes need two entries.
    /// </summary>
    public sealed class ReplayBoostHud : MonoBehaviour
    {
        public Func<MatchReplayViewer> Source;
        public Text[] Values;
        public RectTransform[] Fills;
        public GameObject[] Rows;
        public Text[] Names;
        public RectTransform[] Panels;
        public RectTransform[] Footnotes;
        /// <summary>
        /// Replay data whose names and panel sizes were last applied. Comparing by reference redoes
        /// that work only when a different replay object is shown.
        /// </summary>
        MatchReplayData named;
        /// <summary>
        /// Percent texts for 0 to 100 are built once, so a frame's text never needs a new string.
        /// </summary>
        static readonly string[] Percent = MakePercent();
        static string[] MakePercent()
        {
            string[] m = new string[101];
            for (int i = 0; i <= 100; i++) m[i] = i.ToString() + "%";
            return m;
        }
        void LateUpdate() => Refresh();
        public void Refresh()
        {
            var viewer = Source == null ? null : Source();
            if (viewer == null || viewer.Data == null) return;
            var data = viewer.Data; var frame = viewer.Current;
            if (!ReferenceEquals(named, data))
            {
                for (int j = 0; j < 2; j++)
                {
                    // The first panel gets the ceiling and the second the floor of half the player
                    // count, after clamping the count to 2 through 6. For 5 players that is 6/2=3
                    // and 5/2=2 extra rows. Each extra row adds 60 to the panel height and moves
                    // the footnote 60 lower.
                    int maxExtras = (Mathf.Clamp(data.PlayerCount, 2, 6) + 1 - j) / 2;
                    Panels[j].sizeDelta = new Vector2(272, 78 + maxExtras * 60);
                    Footnotes[j].anchoredPosition = new Vector2(16, -44 - maxExtras * 60);
                }
            }
            for (int i = 0; i < Rows.Length; i++)
            {
                // Names are rewritten only when new data arrives, falling back to a numbered label
                // for blank entries.
                if (!ReferenceEquals(named, data) && i < data.PlayerCount)
                    Names[i].text = string.IsNullOrWhiteSpace(data.report.names[i]) ? "Player " + (i + 1) : data.report.names[i];
                // A row is hidden for seats beyond the player count or inactive in the current
                // frame.
                bool active = i < data.PlayerCount && frame.Active(i);
                if (Rows[i].activeSelf != active) Rows[i].SetActive(active);
                if (!active) continue;
                int boost = frame.BoostPercent(i);
                // Negative boost shows as a dash pair, and the text is clamped to the 0 to 100
                // table.
                string text = boost < 0 ? "--" : Percent[Mathf.Clamp(boost, 0, 100)];
                // Assigning only on change leaves the UI element untouched when nothing differs.
                if (Values[i].text != text) Values[i].text = text;
                // The fill width is the anchorMax x fraction; negative boost is drawn empty.
                Vector2 size = new Vector2(Mathf.Max(0, boost) / 100f, 1f);
                if (Fills[i].anchorMax != size) Fills[i].anchorMax = size;
            }
            // Set after the loop so the name check inside the loop still sees the previous data.
            named = data;
        }
    }

    /// <summary>
    /// Local transform snapshot of one joint, interpolated between two replay samples.
    /// </summary>
    [Serializable] public struct ReplayJointPose {
        public Vector3 position, scale;
        public Quaternion rotation;
        internal static ReplayJointPose Capture(Transform joint)
        { return new ReplayJointPose { position = joint.localPosition, rotation = joint.localRotation, scale = joint.localScale }; }
        /// <summary>
        /// Position and scale blend linearly, and rotation uses Slerp so it keeps unit length.
        /// </summary>
        internal static void Apply(Transform joint, ReplayJointPose a, ReplayJointPose b, float t)
        {
            joint.localPosition = Vector3.Lerp(a.position, b.position, t);
            joint.localRotation = Quaternion.Slerp(a.rotation, b.rotation, t);
            joint.localScale = Vector3.Lerp(a.scale, b.scale, t);
        }
        /// <summary>
        /// Requires finite values, a position within 16 units of the parent (squared length 256),
        /// each scale axis from 0.0001 to 16, and a rotation whose squared length is within 0.01 of
        /// 1.
        /// </summary>
        internal bool Valid {
            get { return Finite(position) && position.sqrMagnitude <= 256f
                    && Finite(scale) && scale.x >= .0001f && scale.y >= .0001f && scale.z >= .0001f
                    && scale.x <= 16 && scale.y <= 16 && scale.z <= 16
                    && float.IsFinite(rotation.x) && float.IsFinite(rotation.y) && float.IsFinite(rotation.z) && float.IsFinite(rotation.w)
                    && Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) < .01f; }
        }
        static bool Finite(Vector3 v) { return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z); }
    }
    internal static class ReplayArticulation
    {
        /// <summary>
        /// A null or empty limb array is always accepted. Otherwise the owner must be articulated
        /// and have at most four limbs, each in a distinct slot from 0 to 3 with valid root, first
        /// and second poses. A bit mask catches repeats: two limbs in slot 1 both test bit 2, and
        /// the second fails.
        /// </summary>
        public static bool Valid(ReplayLimbPose[] limbs, bool articulated)
        {
            if (limbs == null || limbs.Length == 0) return true;
            if (!articulated || limbs.Length > 4) return false;
            int mask = 0;
            foreach (var limb in limbs)
            {
                if (limb.slot < 0 || limb.slot > 3 || (mask & (1 << limb.slot)) != 0 || !limb.root.Valid
                    || !limb.first.Valid || !limb.second.Valid) return false;
                mask |= 1 << limb.slot;
            }
            return true;
        }
        /// <summary>
        /// Returns the first limb with the slot; found is default when there is none.
        /// </summary>
        public static bool Find(ReplayLimbPose[] limbs, int slot, out ReplayLimbPose found)
        {
            if (limbs != null) foreach (var limb in limbs) if (limb.slot == slot) { found = limb; return true; }
            found = default(ReplayLimbPose); return false;
        }
    }

    [Serializable] public sealed class ReplayCinematic
    {
        public int version = 1, width = 1920, height = 1080, fps = 60;
        public CinematicShot[] shots;
        /// <summary>
        /// Sum of shot durations, or total output length.
        /// </summary>
        public float Duration { get { float t = 0; foreach (var s in shots) t += s.duration; return t; } }
        public void Validate(float replayDuration)
        {
            if (version != 1 || shots == null || shots.Length == 0 || shots.Length > 128)
                throw new System.IO.InvalidDataException("invalid cinematic script");
            if (width < 64 || height < 64 || width > 3840 || height > 2160 || width % 2 != 0 || height % 2 != 0 ||
                (fps != 30 && fps != 60)) throw new System.IO.InvalidDataException("invalid cinematic format");
            foreach (var shot in shots) {
                if (shot == null) throw new System.IO.InvalidDataException("empty shot");
                shot.Validate();
                // Each shot's end, mapped through its speed keys, must fall within the replay plus
                // a one-millisecond tolerance.
                if (shot.replayFrom < 0 || shot.ReplayTime(shot.duration) > replayDuration + .001f)
                    throw new System.IO.InvalidDataException("shot exceeds replay: " + shot.name);
            }
            if (!float.IsFinite(Duration) || Duration > 300) throw new System.IO.InvalidDataException("invalid cinematic duration");
        }
        /// <summary>
        /// Walks the shots subtracting durations. Negative time clamps to 0, and time past the end
        /// stays in the last shot, clamped to its length. With shots of 3 and 2 seconds, output 4
        /// gives the second shot at 1 second.
        /// </summary>
        public CinematicShot At(float outputTime, out float shotTime)
        {
            shotTime = Mathf.Max(0, outputTime);
            for (int i = 0; i < shots.Length; i++)
            {
                if (shotTime < shots[i].duration || i == shots.Length - 1) { shotTime = Mathf.Min(shotTime, shots[i].duration); return shots[i]; }
                shotTime -= shots[i].duration;
            }
            // Reached only when shots is empty.
            throw new InvalidOperationException("cinematic time range");
        }
    }
    [Serializable] public sealed class CinematicShot
    {
        public string name = "Shot", camera = "broadcast", subject = "selfPad";
        public float replayFrom, duration = 3;
        /// <summary>
        /// Between keys, speed moves from the key's value to the next key's value along the key's
        /// ease, and replay time is the integral of that speed. It is the constant part, speed
        /// times residue, plus the speed change times the span times the ease's normalized
        /// integral. With linear keys at 0 (speed 1) and 2 (speed 3), time 2 gives replayFrom + 2 +
        /// 2*2*0.5 = replayFrom + 4. The last key keeps its speed until the shot ends.
        /// </summary>
        public float ReplayTime(float time) {
            float source = replayFrom; time = Mathf.Clamp(time, 0, duration);
            for (int i = 0; i < speed.Length; i++) {
                CinematicSpeedKey a = speed[i]; float to = i + 1 < speed.Length ? speed[i + 1].time : duration;
                float edge = to - a.time, residue = Mathf.Clamp(time - a.time, 0, edge);
                if (edge > 0) source += a.speed * residue + (i + 1 < speed.Length ? (speed[i + 1].speed - a.speed) * edge *
                    CinematicEase.Integral(a.ease, residue / edge) : 0);
                // Stops once the segment containing time is added, so later keys contribute
                // nothing.
                if (time <= to) break;
            }
            return source;
        }
        /// <summary>
        /// featuredSeat -1 means no featured seat; Subjects then follows seat 0.
        /// </summary>
        public int featuredSeat = -1; public CinematicSpeedKey[] speed = {new CinematicSpeedKey()};
        public CinematicCameraKey[] keys = {new CinematicCameraKey()};
        /// <summary>
        /// Picks the last key at or before time. After the last key both ends are the same key, and
        /// Unity's InverseLerp returns 0 for equal bounds, so that key is used unchanged. Position,
        /// target, yaw, radius, height and roll ease with the earlier key's moveEase, and fov with
        /// its zoomEase.
        /// </summary>
        public CinematicCameraKey CameraAt(float time) {
            int a = 0; while (a + 1 < keys.Length && keys[a + 1].time <= time) a++;
            CinematicCameraKey ka = keys[a], kb = keys[Mathf.Min(a + 1, keys.Length - 1)];
            float f = Mathf.InverseLerp(ka.time, kb.time, time), p = CinematicEase.Value(ka.moveEase, f), z = CinematicEase.Value(ka.zoomEase, f);
            return new CinematicCameraKey { position = Vector3.LerpUnclamped(ka.position, kb.position, p), target = Vector3.LerpUnclamped(ka.target, kb.target, p),
                yaw = Mathf.LerpUnclamped(ka.yaw, kb.yaw, p), radius = Mathf.LerpUnclamped(ka.radius, kb.radius, p),
                height = Mathf.LerpUnclamped(ka.height, kb.height, p), roll = Mathf.LerpUnclamped(ka.roll, kb.roll, p),
                fov = Mathf.LerpUnclamped(ka.fov, kb.fov, z) };
        }
        public void Validate() {
            // Allowed seats are -1 through 5.
            if (featuredSeat < -1 || featuredSeat >= 6) throw new System.IO.InvalidDataException("invalid featured seat");
            if (!float.IsFinite(duration) || duration < .2f || duration > 300 || !float.IsFinite(replayFrom)) throw new System.IO.InvalidDataException("invalid shot timing");
            if (camera != "broadcast" && camera != "fixed" && camera != "pitchSide" && camera != "rail") throw new System.IO.InvalidDataException("invalid camera");
            if (Array.IndexOf(CinematicFraming.SubjectNames, subject) < 0)
                throw new System.IO.InvalidDataException("invalid cinematic subject");
            if (speed == null || keys == null || speed.Length == 0 || keys.Length == 0 || speed.Length > 512 || keys.Length > 512)
                throw new System.IO.InvalidDataException("invalid keys");
            float t = -1; foreach (var s in speed) {
                if (s == null || !Between(s.time, t) || !float.IsFinite(s.speed) || s.speed < 0 || s.speed > 8)
                    throw new System.IO.InvalidDataException("invalid speed key");
                // Evaluating each ease name once throws for unknown names, so bad curves fail here
                // rather than during playback.
                CinematicEase.Value(s.ease, 0); t = s.time;
            }
            t = -1; foreach (var k in keys) {
                if (k == null || !Between(k.time, t) || !Finite(k.position) || !Finite(k.target) || !float.IsFinite(k.yaw) ||
                    !float.IsFinite(k.roll) || !float.IsFinite(k.height) || !float.IsFinite(k.radius) || k.radius < .1f ||
                    k.radius > 150 || !float.IsFinite(k.fov) || k.fov < 15 || k.fov > 120)
                    throw new System.IO.InvalidDataException("invalid camera key");
                CinematicEase.Value(k.moveEase, 0); CinematicEase.Value(k.zoomEase, 0); t = k.time;
            }
        }
        /// <summary>
        /// Key times must be finite, inside the shot and strictly increasing. The first key,
        /// checked against the -1 start value, must be exactly 0.
        /// </summary>
        bool Between(float a, float b) { return float.IsFinite(a) && a >= 0 && a <= duration && a > b && (b >= 0 || a == 0); }
        /// <summary>
        /// Also limits vectors to under 1000 units from the origin.
        /// </summary>
        static bool Finite(Vector3 a) { return float.IsFinite(a.x) && float.IsFinite(a.y) && float.IsFinite(a.z) && a.sqrMagnitude < 1000000; }
    }
    [Serializable] public sealed class CinematicSpeedKey { public float time; public float speed = 1; public string ease = "smooth"; }
    [Serializable] public sealed class CinematicCameraKey
    {
        public float time; public float yaw, roll; public Vector3 position, target;
        public float radius = 14, height = 6, fov = 60;
        public string moveEase = "smooth", zoomEase = "smooth";
    }
    /// <summary>
    /// Value maps progress 0..1 to eased progress, and Integral is its antiderivative from 0, which
    /// ReplayTime uses. For smooth, 3t²-2t³ integrates to t³-t⁴/2. Both reject unknown names.
    /// </summary>
    public static class CinematicEase
    {
        public static float Value(string curve, float t)
        {
            t = Mathf.Clamp01(t);
            switch (curve) {
                case "linear": return t; case "smooth": case "smoothStep": return t * t * (3 - 2 * t);
                case "smootherstep": return t * t * t * (10 + t * (-15 + 6 * t));
                case "easeIn": return t * t; case "easeOut": return 2 * t - t * t;
                // With hold the speed stays at the earlier key's value until the next key.
                case "hold": return 0;
                default: throw new System.IO.InvalidDataException("unknown ease " + curve);
            }
        }
        public static float Integral(string curve, float t) {
            t = Mathf.Clamp01(t);
            switch (curve) {
                case "linear": return t * t / 2; case "smooth": case "smoothStep": return t * t * t - t * t * t * t / 2;
                case "smootherstep": return 2.5f * t * t * t * t - 3 * t * t * t * t * t + t * t * t * t * t * t;
                case "easeIn": return t * t * t / 3; case "easeOut": return t * t - t * t * t / 3;
                case "hold": return 0;
                default: throw new System.IO.InvalidDataException("unknown ease " + curve);
            }
        }
    }
    public static class CinematicFraming
    {
        public static readonly string[] SubjectNames = { "ball", "selfCar", "opponent", "selfPad", "opponentPad", "fixed", "scorerFace", "scorer", "falter", "cheer", "rail" };
        /// <summary>
        /// first and second are the two tracked positions and ember the third. Subjects without a
        /// case here, such as fixed and rail, return the origin, which Pose then offsets by the
        /// key's target.
        /// </summary>
        public static Vector3 Focus(string subject, Vector3 first, Vector3 second, Vector3 ember)
        {
            switch (subject) {
                case "selfCar": case "scorerFace": return first + Vector3.up;
                case "opponent": case "scorer": return second + Vector3.up;
                case "ball": return ember;
                case "selfPad": case "falter": return (first + ember) * .5f;
                case "opponentPad": case "cheer": return (second + ember) * .5f;
                default: return Vector3.zero;
            }
        }
        public static void Pose(CinematicShot shot, CinematicCameraKey key, Vector3 first, Vector3 second, Vector3 ember,
            Func<Vector3, Vector3> contain, out Vector3 position, out Vector3 focus)
        {
            focus = Focus(shot.subject, first, second, ember) + key.target;
            // Fixed and rail cameras use the key's absolute position. Others orbit the focus, with
            // yaw turning an offset that is height up and radius back; yaw 0, height 6, radius 14
            // gives focus plus (0, 6, -14).
            position = shot.camera == "fixed" || shot.camera == "rail" ? key.position : focus + Quaternion.Euler(0, key.yaw, 0) *
                new Vector3(0, key.height, -key.radius);
            // An optional callback can move the final camera position, for example to keep it
            // inside bounds.
            if (contain != null) position = contain(position);
        }
        /// <summary>
        /// Blends the frame at time with the next one using the frame's blend factor. first follows
        /// the featured seat only when it is 2 or higher and active in that frame, and otherwise
        /// seat 0.
        /// </summary>
        public static void Subjects(MatchReplayData data, float time, out Vector3 first, out Vector3 second, out Vector3 ember, int featuredSeat = -1)
        {
            int i = data.FrameAt(time);
            MatchFrame a = data.frames[i], b = data.frames[Mathf.Min(i + 1, data.frames.Count - 1)];
            float f = a.BlendTo(b, time);
            first = Vector3.Lerp(a.Pose(featuredSeat >= 2 && a.Active(featuredSeat) ? featuredSeat : 0).position,
                b.Pose(featuredSeat >= 2 && b.Active(featuredSeat) ? featuredSeat : 0).position, f);
            second = Vector3.Lerp(a.second.position, b.second.position, f);
            ember = Vector3.Lerp(a.ember, b.ember, f);
        }
    }
    public static class MatchMenuTheme {
        public const int ButtonHeight=52, ButtonTextSize=21;
        public static readonly Color Panel=MenuArt.Surface, Muted=MenuArt.Muted,
            Button=MenuArt.Inset;
    }
    /// <summary>
    /// Sends its hint on pointer enter and an empty string on exit, so the receiver can clear the
    /// shown hint.
    /// </summary>
    public sealed class ReplayButtonHint : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler {
        public string Hint;
        public Action<string> Show;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data) { Show?.Invoke(Hint); }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data) { Show?.Invoke(""); }
    }
}
namespace Torrinex
{
    using UnityEngine.UI;
    /// <summary>
    /// Builds the icon mesh directly around the rect center, 18 units tall, tinted with the
    /// graphic's color.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ReplayTransportIcon : MaskableGraphic {
        public enum Symbol { Play, Pause, Rewind, Forward }
        public Symbol symbol;
        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            Vector2 c = rectTransform.rect.center;
            // The base sits at x minus 6 times direction and the tip at x plus 8 times direction,
            // so direction -1 points the triangle left.
            void Triangle(float x, float direction) { int i = vh.currentVertCount;
                vh.AddVert(c + new Vector2(x - direction * 6, -9), color, Vector2.zero); vh.AddVert(c + new Vector2(x - direction * 6, 9), color, Vector2.zero);
                vh.AddVert(c + new Vector2(x + direction * 8, 0), color, Vector2.zero); vh.AddTriangle(i, i + 1, i + 2); }
            // A 5-wide bar made of two triangles over four vertices.
            void Bar(float x) { int i = vh.currentVertCount;
                vh.AddVert(c + new Vector2(x, -9), color, Vector2.zero); vh.AddVert(c + new Vector2(x, 9), color, Vector2.zero);
                vh.AddVert(c + new Vector2(x + 5, 9), color, Vector2.zero); vh.AddVert(c + new Vector2(x + 5, -9), color, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3); }
            if (symbol == Symbol.Pause) { Bar(-8); Bar(3); }
            else if (symbol == Symbol.Play) Triangle(0, 1);
            else { float d = symbol == Symbol.Rewind ? -1 : 1; Triangle(-7, d); Triangle(7, d); }
        }
    }
}
