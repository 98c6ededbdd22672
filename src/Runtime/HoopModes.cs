using UnityEngine;

namespace Torrinex
{
    public static class HoopModes
    {
        public const string Key = "Syrinor.HoopMode";

        public static HoopMode Selected
        {
            // Stored values are clamped to 0..2, so 5 reads as 2 and -1 reads as 0.
            get => (HoopMode)Mathf.Clamp(PlayerPrefs.GetInt(Key, 0), 0, 2);
            // Written without PlayerPrefs.Save. The check below saves explicitly.
            set => PlayerPrefs.SetInt(Key, (int)value);
        }

        /// <summary>
        /// Trio is shown as "Cairns". Any other value falls back to "Fixed".
        /// </summary>
        public static string Name(HoopMode mode) => mode switch
        {
            HoopMode.Pendulum => "Pendulum",
            HoopMode.Trio => "Cairns",
            _ => "Fixed",
        };

        public static string Describe(HoopMode mode) => mode switch
        {
            HoopMode.Pendulum => "both swing in counter-phase",
            HoopMode.Trio => "three climbing markers",
            _ => "the classic pair",
        };
    }

    // A ring swinging on a pendulum. Its position is a pure function of time, so every
    // client that reads the same clock places it in the same spot.
    public sealed class PendulumHoop : MonoBehaviour
    {
        public Vector3 pivot;
        public Vector3 rest;
        public float period = 7f;
        public float amplitude = 38f;
        public float phase;

        // An optional seconds source; without one the swing follows Time.time.
        public System.Func<float> Clock;
        public float Now => Clock != null ? Clock() : Time.time;

        void LateUpdate() => Place(Now);

        public void Place(float time) => transform.position = PositionAt(time);

        public Vector3 PositionAt(float time)
        {
            // Angle in degrees. With period 7, amplitude 38 and phase 0, t = 1.75 s gives
            // sin(π/2), which is 38°.
            var angle = amplitude * Mathf.Sin(time * Mathf.PI * 2f / period + phase);
            var lever = rest - pivot;
            // Rotates about the ring's current forward axis, keeping the distance |rest - pivot|
            // from the pivot.
            return pivot + Quaternion.AngleAxis(angle, transform.forward) * lever;
        }
    }

    public static class HoopRigs
    {
        public const float PendulumLift = 2.5f;
        public const float PendulumArm = 12f;
        public const float PendulumPeriod = 7f;
        public const float PendulumAmplitude = 38f;
        /// <summary>
        /// Player 0 starts at 0 and player 1 starts a quarter cycle on, which is 1.75 s at a 7 s
        /// period.
        /// </summary>
        public static float PendulumPhase(int player) =>
            player * Mathf.PI * 0.5f;

        /// <summary>
        /// Each entry is z offset, height, ring radius and point count. With a radius of 2 this
        /// gives (6.2, 3.0, 1.1, 2) and (-5.4, 6.5, 0.68, 3).
        /// </summary>
        public static (float z, float height, float radius, int points)[] Trio(float radius) => new[]
        {
            (radius + 4.2f, 3.0f, radius * 0.55f, 2),
            (-(radius + 3.4f), 6.5f, radius * 0.34f, 3),
        };

        public static Transform TrioRing(Transform frame, Vector3 position, float radius, int points, float drop,
            Material enamel, Material stone, Material stud)
        {
            var root = new GameObject($"CairnPair{points}").transform;
            root.SetParent(frame, false);
            root.position = position;
            root.rotation = frame.rotation;
            ShapeKit.Torus("CairnRing", root, Vector3.zero, radius + 0.12f, 0.14f, enamel, 72, 12);
            // The support height is drop - radius - 0.2, so drop must exceed radius + 0.2 for the
            // height to be positive.
            ShapeKit.Frustum("CairnSupport", root, new Vector3(0, -drop, 0), 0.26f, 0.16f,
                drop - radius - 0.2f, stone, 8);
            // Studs are 0.5 apart and centred on x = 0. Three points sit at -0.5, 0 and 0.5.
            for (var point = 0; point < points; point++)
                ShapeKit.Frustum("CairnPoint", root, new Vector3((point - (points - 1) * 0.5f) * 0.5f, radius + 0.3f, 0f),
                    0.14f, 0.08f, 0.16f, stud, 6);
            return root;
        }
    }

    // A scoring zone: a centre, a normal, a radius, a point value and possibly a pendulum
    // to read the position from.
    public readonly struct ScoringTarget
    {
        public readonly Vector3 centre, normal;
        public readonly float radius;
        public readonly int points;
        public readonly PendulumHoop swing;
        public ScoringTarget(Vector3 centre, Vector3 normal, float radius, int points, PendulumHoop swing = null)
        {
            this.centre = centre;
            this.normal = normal;
            this.radius = radius;
            this.points = points;
            this.swing = swing;
        }

        public bool Moves => swing != null;

        // Where the ring will be after the given seconds. Fixed when there is no pendulum.
        public Vector3 CentreIn(float seconds) =>
            swing != null ? swing.PositionAt(swing.Now + seconds) : centre;
    }

    public sealed class ScoringRing : MonoBehaviour
    {
        public int player;
        public Vector3 Centre => transform.position;
        public Vector3 Normal => transform.forward;
        public int points = 1;
        // The inner opening the body must clear to count as passing through.
        public float radius = 2f;
    }
}
