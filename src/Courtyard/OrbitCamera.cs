using UnityEngine;

namespace Torrinex
{
    /// A wizard's camera, on its own GameObject beside the wizard: it orbits behind the wizard at
    /// the player's distance and height, turned by the look input, leaning toward the ember, and
    /// switches to the chase framing once freestyle flight is committed. Reveals (tutorial shots)
    /// and the victory spotlight take it over for a while.
    public class OrbitCamera : MonoBehaviour
    {
        public WizardMotor target;
        public Transform emberTarget;
        public Transform Spotlight;
        public Behaviour groundIndicators;
        public CameraPreferences Settings { get; private set; }
        public CameraFollowPreferences Follow { get; private set; } = new CameraFollowPreferences();
        public float Yaw { get; private set; }
        public float CastingElevation { get; private set; } = 10f;
        public bool EmberCam { get; set; }
        // The training course's focus, framed beside the wizard (none outside a course).
        public Transform Training { get; set; }

        public WizardCameraProfile CameraProfile { get; private set; } = WizardCameraProfile.Builtin;
        public WizardCameraProfile PrefabCameraPose { get; private set; } = WizardCameraProfile.Builtin;
        public WizardCameraProfile SwordCameraPose { get; private set; } = WizardCameraProfile.Builtin;
        public int BuiltinPitchDirection { get; private set; } = 1;
        const string ProfileKey = "Torrinex.Camera.Profile", PrefabPoseKey = "Torrinex.Camera.PrefabPose",
            SwordPoseKey = "Torrinex.Camera.SwordPose", PitchKey = "Torrinex.Camera.Pitch";

        // Speed effects: added field of view and blur while moving fast, computed once a frame.
        public float SpeedFieldOfView { get; private set; }
        public float SpeedBlurAmount { get; private set; }
        public int SpeedEffectFrame { get; private set; }

        readonly CameraLookSpring look = new CameraLookSpring();
        readonly FlightCameraCommitment flight = new FlightCameraCommitment();
        Camera eye;
        float pitch = 12f;
        float lastLook;

        // A reveal: the camera flies to a shot and holds it.
        Vector3 revealFrom, revealAt;
        float revealUntil;
        bool revealHeld, previewing;
        public bool Revealing => revealUntil > Time.time;

        void Awake()
        {
            eye = GetComponent<Camera>();
            Settings = CameraPreferences.Load();
            pitch = Settings.angle;
            CameraProfile = (WizardCameraProfile)PlayerPrefs.GetInt(ProfileKey, 0);
            PrefabCameraPose = (WizardCameraProfile)PlayerPrefs.GetInt(PrefabPoseKey, 0);
            SwordCameraPose = (WizardCameraProfile)PlayerPrefs.GetInt(SwordPoseKey, 0);
            BuiltinPitchDirection = PlayerPrefs.GetInt(PitchKey, 1) < 0 ? -1 : 1;
        }

        void Start()
        {
            RefreshCameraFollowProfile();
            ApplySettings();
        }

        public void ApplySettings()
        {
            Settings.Validate();
            if (eye != null) eye.fieldOfView = Settings.fieldOfView;
        }

        // The follow numbers: the player's own draft for the scheme, else the published defaults.
        public void RefreshCameraFollowProfile()
        {
            Courtyard world = target != null ? target.world : null;
            ControlScheme scheme = world != null ? Ruleset.SchemeOf(world.tuning) : Ruleset.Selected;
            Follow = CameraFollowDrafts.Load(scheme, world != null ? world.PublishedCameraFollow : null);
            Settings.follow = Follow;
        }

        public void SetCameraProfile(WizardCameraProfile profile) { CameraProfile = profile; PlayerPrefs.SetInt(ProfileKey, (int)profile); PlayerPrefs.Save(); }
        public void SetPrefabCameraPose(WizardCameraProfile pose) { PrefabCameraPose = pose; PlayerPrefs.SetInt(PrefabPoseKey, (int)pose); PlayerPrefs.Save(); }
        public void SetSwordCameraPose(WizardCameraProfile pose) { SwordCameraPose = pose; PlayerPrefs.SetInt(SwordPoseKey, (int)pose); PlayerPrefs.Save(); }
        public void SetBuiltinPitchDirection(int direction) { BuiltinPitchDirection = direction < 0 ? -1 : 1; PlayerPrefs.SetInt(PitchKey, BuiltinPitchDirection); PlayerPrefs.Save(); }

        // The ground forward the stick moves along.
        public Vector3 MovementForward
        {
            get
            {
                return Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
            }
        }

        // A local stick in camera space as a world direction on the ground (x, z).
        public Vector2 CaptureMovement(Vector2 stick)
        {
            Vector3 forward = MovementForward, right = Vector3.Cross(Vector3.up, forward);
            Vector3 world = forward * stick.y + right * stick.x;
            return new Vector2(world.x, world.z);
        }

        public void Face(float yaw) { Yaw = yaw; look.Reset(); }

        public void ResetForKickoff(Vector3 ember)
        {
            if (target == null) return;
            Vector3 to = Vector3.ProjectOnPlane(ember - target.transform.position, Vector3.up);
            if (to.sqrMagnitude > 0.01f) Yaw = Quaternion.LookRotation(to).eulerAngles.y;
            pitch = Settings.angle;
            flight.Reset();
            look.Reset();
            Place(1f);
        }

        public void RecenterAfterTeleport()
        {
            if (target == null) return;
            Yaw = target.transform.eulerAngles.y;
            flight.Reset();
            Place(1f);
        }

        public void Reveal(Vector3 from, Vector3 at, float seconds, bool hold)
        {
            revealFrom = from; revealAt = at;
            revealUntil = Time.time + seconds;
            revealHeld = hold;
            previewing = true;
        }

        public void EndReveal(bool recenter)
        {
            revealUntil = 0f;
            if (recenter) RecenterAfterTeleport();
        }

        // Back behind the wizard, looking toward `lookAt`.
        public void ResetTutorialView(Vector3 lookAt)
        {
            EndReveal(false);
            Training = null;
            pitch = Settings.angle;
            if (target != null)
            {
                Vector3 to = Vector3.ProjectOnPlane(lookAt - target.transform.position, Vector3.up);
                Yaw = to.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(to).eulerAngles.y : target.transform.eulerAngles.y;
            }
            flight.Reset();
            Place(1f);
        }

        // True once after a reveal has been shown.
        public bool ConsumePreview() { bool shown = previewing && !Revealing; if (shown) previewing = false; return shown; }

        // A shake from an impact; false when the player's settings turn shakes off.
        Vector3 shake;
        public bool Kick(Vector3 direction, float amount)
        {
            if (Settings.reducedMotion || Settings.shake <= 0f || amount <= 0f) return false;
            shake += (direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.onUnitSphere) * amount * 0.25f * Settings.shake;
            return true;
        }

        public void EndVictoryCamera() { Spotlight = null; RecenterAfterTeleport(); }
        public void ClearReleaseHeightLock() { CastingElevation = 10f; }

        void LateUpdate()
        {
            if (target == null) return;
            if (Revealing)
            {
                transform.position = Vector3.Lerp(transform.position, revealFrom, revealHeld ? 1f : 4f * Time.deltaTime);
                transform.rotation = Quaternion.LookRotation(revealAt - transform.position);
                return;
            }
            if (Spotlight != null)
            {
                transform.position = Spotlight.position;
                transform.rotation = Spotlight.rotation;
                return;
            }
            WizardInput input = target.input;
            if (input != null && !input.Paused)
            {
                Vector2 turn = input.Look;
                float sensitivity = input.UsingGamepad ? Settings.stickSensitivity * 60f * Time.deltaTime : 1f;
                Yaw += turn.x * sensitivity * Follow.yawSpeed;
                float vertical = turn.y * (input.UsingGamepad ? Settings.stickVerticalSensitivity * 60f * Time.deltaTime : 1f) * Follow.pitchSpeed;
                pitch = Mathf.Clamp(pitch - vertical * BuiltinPitchDirection * (Settings.invertY ? -1f : 1f), -30f, 70f);
                CastingElevation = Mathf.Clamp(10f - (pitch - 12f) * 0.8f + Settings.emberHeightStickSensitivity * input.EmberSteer.y * 10f, -20f, 60f);
                lastLook = turn.sqrMagnitude > 0.0001f ? Time.time : lastLook;
            }
            Place(Time.deltaTime);
            if (shake.sqrMagnitude > 0.000001f)
            {
                transform.position += shake * Mathf.Sin(Time.time * 60f);
                shake = Vector3.Lerp(shake, Vector3.zero, 8f * Time.deltaTime);
            }
            UpdateSpeedEffects();
        }

        void Place(float dt)
        {
            bool committed = flight.Step(target.OnSolidGround, target.FreestyleFlight, target.input != null && target.input.JumpHeld,
                target.Velocity.magnitude, dt, Settings.chase);
            float distance = committed ? Settings.chase.distance : Follow.followDistance * Settings.distance / CameraPreferences.Values[0];
            float height = committed ? Settings.chase.height : Follow.followHeight * Settings.height / CameraPreferences.Values[1];
            Vector2 spring = look.Step(Vector2.zero, dt);
            Quaternion orbit = Quaternion.Euler(pitch + spring.y, Yaw + spring.x, 0f);
            Vector3 pivot = target.transform.position + Vector3.up * height;
            Vector3 wanted = pivot - orbit * Vector3.forward * distance;
            float follow = dt >= 1f ? 1f : 1f - Mathf.Pow(Follow.damping, dt * 10f);
            transform.position = Vector3.Lerp(transform.position, wanted, Mathf.Clamp01(follow));
            Vector3 lookAt = pivot + MovementForward * Follow.lookAhead;
            if (emberTarget != null && (EmberCam || Follow.emberBias > 0f))
                lookAt = Vector3.Lerp(lookAt, emberTarget.position, EmberCam ? 0.75f : Follow.emberBias * 0.5f);
            if ((lookAt - transform.position).sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(lookAt - transform.position);
        }

        void UpdateSpeedEffects()
        {
            float speed = target.Velocity.magnitude;
            float fast = Settings.reducedMotion ? 0f : Mathf.InverseLerp(12f, 30f, speed);
            SpeedFieldOfView = 12f * fast;
            SpeedBlurAmount = 0.5f * fast;
            SpeedEffectFrame = Time.frameCount;
            if (eye != null) eye.fieldOfView = Settings.fieldOfView + SpeedFieldOfView;
        }
    }
}
