/*
 * Places a spectator camera over a duel without taking part in the simulation. CourtCameraPoses
 * holds the pose math: a broadcast framing of both wizards and the ember, clamps that keep a point
 * over the court or forest, and mode cycling. SpectatorView is created or reused by Attach. In
 * Update it reads keys and pads to change mode and to steer yaw, pitch and a free position. In
 * LateUpdate it swaps between its own lens and the local wizard's camera and builds a pose for the
 * current mode. Pose math works relative to TrialChamber.Origin, and the origin is added back only
 * when the transform is set.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace Torrinex
{
    public static class CourtCameraPoses
    {
        /// <summary>
        /// Focus counts the ember twice, so it sits halfway between the ember and the wizards'
        /// midpoint. The camera rises and backs off with the larger wizard-to-ember distance,
        /// within clamped bounds. Example: first (0,0,0), second (10,0,0) and ember (0,0,10) give
        /// focus (2.5,0,5), a distance of about 14.14 and an offset of about (13.11, 11.40,
        /// -15.54).
        /// </summary>
        public static void Broadcast(Vector3 first, Vector3 second, Vector3 ember, out Vector3 position, out Vector3 focus)
        {
            focus = (first + second + ember * 2f) / 4f;
            float distance = Mathf.Max(Vector3.Distance(first, ember), Vector3.Distance(second, ember));
            position = focus + new Vector3(Mathf.Clamp(10f + distance * 0.22f, 12f, 25f), Mathf.Clamp(9f + distance * 0.17f, 10f, 21f), -12f - distance * 0.25f);
        }

        /// <summary>
        /// Keeps a court-local point inside a fixed box: x within ±29, z from -32 to 40, and at
        /// least 0.5 above the floor. y has no upper bound here.
        /// </summary>
        public static Vector3 ClampToCourt(Vector3 local)
        {
            local.x = Mathf.Clamp(local.x, -29f, 29f);
            local.z = Mathf.Clamp(local.z, -32f, 40f);
            local.y = Mathf.Max(0.5f, local.y);
            return local;
        }

        /// <summary>
        /// Uses the forest rule, with a margin of 0.8 and the given height, or else the court box.
        /// forestHeight is ignored on the court.
        /// </summary>
        public static Vector3 Contain(Vector3 local, bool forest, float forestHeight)
        {
            return forest ? ForestField.Contain(local, 0.8f, forestHeight) : ClampToCourt(local);
        }

        /// <summary>
        /// Steps to the next of five mode values in integer order, wrapping the fifth back to zero.
        /// The gamepad north button cycles modes with this.
        /// </summary>
        public static ReplayCameraMode Next(ReplayCameraMode mode)
        {
            return (ReplayCameraMode)(((int)mode + 1) % 5);
        }
    }

    /// <summary>
    /// An independent spectator view: a copy of the first seat's camera that follows the
    /// rendered positions. It sees whatever the recording shows, never simulates.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class SpectatorView : MonoBehaviour
    {
        public Courtyard world;
        public Camera Lens { get; private set; }
        public ReplayCameraMode Mode { get; private set; }
        /// <summary>
        /// False until LateUpdate has written a pose. While it is false the pose is applied at once
        /// instead of blended. SetMode, leaving spectating and the victory camera all clear it.
        /// </summary>
        bool placed;
        /// <summary>
        /// Free-mode state: position is court-local, and yaw and pitch are in degrees and also
        /// orbit the ember. fieldOfView is the smoothed value pushed to the lens each frame.
        /// </summary>
        Vector3 freePosition = new Vector3(16f, 12f, -16f);
        float yaw = -28f;
        float pitch = 24f;
        float fieldOfView = 65f;

        /// <summary>
        /// The last enabled view. OnDisable clears it only while it still points at this view, so
        /// disabling an older view leaves a newer one in place.
        /// </summary>
        static SpectatorView current;
        public static SpectatorView Current => current;

        /// <summary>
        /// Only the two wizard modes follow a wizard. Other modes, or no world, give null.
        /// </summary>
        public WizardMotor Following => world == null ? null :
            Mode switch { ReplayCameraMode.FirstWizard => world.Wizard, ReplayCameraMode.SecondWizard => world.Second, _ => null };

        public static SpectatorView Attach(Courtyard world)
        {
            // Inactive children are searched too, so a hidden view is reactivated rather than
            // duplicated.
            var existing = world.GetComponentInChildren<SpectatorView>(true);
            if (existing != null)
            {
                existing.gameObject.SetActive(true);
                return existing;
            }
            // The new lens copies the first seat's camera. It is then forced to full screen and
            // drawn to the display instead of any render texture that camera used.
            var source = world.Wizard.view.GetComponent<Camera>();
            var go = new GameObject("Spectator view");
            go.transform.SetParent(world.transform, false);
            var camera = go.AddComponent<Camera>();
            camera.CopyFrom(source);
            camera.rect = new Rect(0, 0, 1, 1);
            camera.targetTexture = null;
            camera.enabled = true;
            var sourceData = source.GetUniversalAdditionalCameraData();
            var data = camera.GetUniversalAdditionalCameraData();
            // CopyFrom doesn't carry the Universal camera settings; without them this
            // lens posts differently from the seat's.
            data.renderPostProcessing = sourceData.renderPostProcessing;
            data.antialiasing = sourceData.antialiasing;
            data.antialiasingQuality = sourceData.antialiasingQuality;
            // The view carries its own AudioListener, so sound is heard from the spectator pose.
            go.AddComponent<AudioListener>();
            var view = go.AddComponent<SpectatorView>();
            view.world = world;
            view.Lens = camera;
            return view;
        }

        void OnEnable() => current = this;

        float forestHeight;
        Vector3 Contain(Vector3 local)
        {
            // The second argument runs ForestStone first, which writes the forestHeight field
            // before the third argument reads it; that ordering is why the height is kept in a
            // field. With no Trials the forest test is false and the old height goes unused.
            local = CourtCameraPoses.Contain(local, world.Trials != null && world.Trials.ForestStone(out forestHeight), forestHeight);
            // Inside a duel interior taller than 1, the camera is also held 0.8 below its ceiling.
            // The ceiling is made court-local by subtracting the origin's height.
            if (world.Trials != null && world.Trials.DuelInterior.size.y > 1f)
                local.y = Mathf.Min(local.y, world.Trials.DuelInterior.max.y - TrialChamber.Origin.y - 0.8f);
            return local;
        }

        void OnDisable()
        {
            if (current == this) current = null;
        }

        public string ModeLabel(ReplayCameraMode mode) => mode switch
        {
            ReplayCameraMode.Broadcast => Word.Camera_Broadcast,
            ReplayCameraMode.Ember => Word.Camera_Ember,
            ReplayCameraMode.FirstWizard => Name(0) + Word.Camera_Eyes,
            ReplayCameraMode.SecondWizard => Name(1) + Word.Camera_Eyes,
            _ => Word.Camera_Free
        };

        string Name(int slot)
        {
            string name = OnlineRoom.Instance != null ? OnlineRoom.Instance.PlayerName(slot) : "";
            // A missing or empty player name falls back to the seat label plus a one-based number,
            // so slot 0 shows as seat 1.
            return string.IsNullOrEmpty(name) ? Word.Duel_Seat + (slot + 1) : name;
        }

        public void SetMode(ReplayCameraMode mode)
        {
            // Entering Free from another mode seeds the free camera from the current view, so it
            // starts where the last shot was. DeltaAngle turns a stored 350 into -10, which keeps
            // pitch inside the ±80 range that Update clamps to.
            if (mode == ReplayCameraMode.Free && Mode != ReplayCameraMode.Free)
            {
                freePosition = transform.position - TrialChamber.Origin;
                var angles = transform.eulerAngles;
                yaw = angles.y;
                pitch = Mathf.DeltaAngle(0, angles.x);
            }
            Mode = mode;
            // Makes the next LateUpdate cut straight to the new mode's pose.
            placed = false;
        }

        void Update()
        {
            // Ignores input while the menu is open or during the victory hold.
            if (world == null || world.Menu == null || world.Menu.IsOpen || world.Trials.HoldingForVictory) return;
            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;
            if (keyboard?.digit1Key.wasPressedThisFrame == true) SetMode(ReplayCameraMode.FirstWizard);
            if (keyboard?.digit2Key.wasPressedThisFrame == true) SetMode(ReplayCameraMode.SecondWizard);
            if (keyboard?.digit3Key.wasPressedThisFrame == true) SetMode(ReplayCameraMode.Free);
            if (keyboard?.digit4Key.wasPressedThisFrame == true) SetMode(ReplayCameraMode.Broadcast);
            if (keyboard?.digit5Key.wasPressedThisFrame == true) SetMode(ReplayCameraMode.Ember);
            if (gamepad?.buttonNorth.wasPressedThisFrame == true) SetMode(CourtCameraPoses.Next(Mode));
            // The stick turns the view at up to 110 degrees per second of unscaled time, and mouse
            // movement counts only while the right button is held. Look input runs in every mode
            // because Ember mode orbits with the same yaw and pitch.
            var look = gamepad != null ? gamepad.rightStick.ReadValue() * Time.unscaledDeltaTime * 110f : Vector2.zero;
            if (Mouse.current?.rightButton.isPressed == true) look += Mouse.current.delta.ReadValue() * 0.16f;
            yaw += look.x;
            pitch = Mathf.Clamp(pitch - look.y, -80f, 80f);
            // Only Free mode moves here; the other modes get their position in LateUpdate.
            if (Mode != ReplayCameraMode.Free) return;
            var move = Vector3.zero;
            // Keyboard axes are D/A for sideways, E/Q for vertical and W/S for forward. Gamepad
            // input adds on top, so using both can exceed unit length.
            if (keyboard != null)
                move = new Vector3((keyboard.dKey.isPressed ? 1 : 0) - (keyboard.aKey.isPressed ? 1 : 0),
                    (keyboard.eKey.isPressed ? 1 : 0) - (keyboard.qKey.isPressed ? 1 : 0),
                    (keyboard.wKey.isPressed ? 1 : 0) - (keyboard.sKey.isPressed ? 1 : 0));
            if (gamepad != null)
            {
                var stick = gamepad.leftStick.ReadValue();
                move += new Vector3(stick.x, gamepad.rightTrigger.ReadValue() - gamepad.leftTrigger.ReadValue(), stick.y);
            }
            // Movement is rotated by both pitch and yaw, so forward climbs when looking up. It
            // runs at 15 units per second per unit of input and is then kept in bounds.
            freePosition = Contain(freePosition + Quaternion.Euler(pitch, yaw, 0) * move * Time.unscaledDeltaTime * 15f);
        }

        void LateUpdate()
        {
            if (world == null || world.Wizard == null || world.Second == null || Lens == null) return;
            // Spectates only while the room is Playing or Concluded. Otherwise the local wizard's
            // own camera renders, and the next spectated frame snaps into place.
            bool spectating = OnlineRoom.Instance != null && (OnlineRoom.Instance.Phase == RoomPhase.Playing || OnlineRoom.Instance.Phase == RoomPhase.Concluded);
            Lens.enabled = spectating;
            world.LocalWizard.view.GetComponent<Camera>().enabled = !spectating;
            if (!spectating)
            {
                placed = false;
                return;
            }
            // A victory shot overrides every mode and uses a fixed 45 degree field of view.
            if (world.Trials.VictoryCamera(out var victoryPosition, out var victoryRotation))
            {
                transform.SetPositionAndRotation(victoryPosition, victoryRotation);
                Lens.fieldOfView = 45;
                placed = false;
                return;
            }
            var origin = TrialChamber.Origin;
            // Uses render positions rather than simulated ones, made court-local.
            var first = NetworkSimulation.RenderPosition(world.Wizard.transform) - origin;
            var second = NetworkSimulation.RenderPosition(world.Second.transform) - origin;
            var ember = NetworkSimulation.RenderPosition(world.Ember.transform) - origin;
            Vector3 local;
            Quaternion rotation;
            // The field of view defaults to 65; only the wizard eye view replaces it.
            float target = 65;
            float amount;
            if (Mode == ReplayCameraMode.Free)
            {
                local = freePosition;
                rotation = Quaternion.Euler(pitch, yaw, 0);
            }
            else if (Mode == ReplayCameraMode.Broadcast)
            {
                CourtCameraPoses.Broadcast(first, second, ember, out local, out var focus);
                rotation = Quaternion.LookRotation(focus - local);
            }
            else if (Mode == ReplayCameraMode.FirstWizard || Mode == ReplayCameraMode.SecondWizard)
            {
                var wizard = Mode == ReplayCameraMode.FirstWizard ? world.Wizard : world.Second;
                var body = Mode == ReplayCameraMode.FirstWizard ? first : second;
                var aim = wizard.input.NetworkAim;
                var offset = aim.HasValue ? aim.Value.origin - wizard.transform.position : Vector3.zero;
                // The networked aim origin is used as an eye offset only when it lies between 0.1
                // and 30 units from the wizard. Otherwise, or with no aim, a chase view sits 2 up
                // and 7 behind in the wizard's frame and looks 3 units ahead of it.
                if (aim.HasValue && offset.sqrMagnitude > 0.01f && offset.sqrMagnitude < 900f)
                {
                    local = body + offset;
                    rotation = wizard.view.transform.rotation;
                    // In both wizard modes the target field of view is taken from the first seat's
                    // camera.
                    target = world.Wizard.view.GetComponent<Camera>().fieldOfView;
                }
                else
                {
                    local = body + wizard.transform.rotation * new Vector3(0, 2f, -7f);
                    rotation = Quaternion.LookRotation(body + wizard.transform.forward * 3 - local);
                }
            }
            else
            {
                // Ember mode orbits 8 units from the ember using the look yaw and pitch.
                local = ember + Quaternion.Euler(pitch, yaw, 0) * new Vector3(0, 0, -8f);
                rotation = Quaternion.LookRotation(ember - local);
            }
            local = Contain(local);
            // Wizard views ease toward their pose at a rate that doesn't depend on frame rate; at
            // 60 fps amount is about 0.21 per frame. Every other mode cuts straight to its pose,
            // and so does the first frame after placed is cleared.
            amount = Mode == ReplayCameraMode.FirstWizard || Mode == ReplayCameraMode.SecondWizard ? 1 - Mathf.Exp(-14f * Time.unscaledDeltaTime) : 1;
            if (!placed)
            {
                amount = 1;
                placed = true;
            }
            transform.SetPositionAndRotation(Vector3.Lerp(transform.position, origin + local, amount), Quaternion.Slerp(transform.rotation, rotation, amount));
            fieldOfView = Mathf.Lerp(fieldOfView, target, amount);
            Lens.fieldOfView = fieldOfView;
        }
    }
}
