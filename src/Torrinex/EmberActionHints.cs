/*
 * Draws hints that only the ember's local owner sees, refreshed just before each camera renders.
 * Every pass first hides both lines, then shows them again only for a camera that belongs to one
 * of the first six wizards, when that wizard has local input and no menu, replay or curtain is up.
 * The grab hint is a looped ring that faces the camera around the ember's rendered position. The
 * strike hint follows a sampled trajectory and ends in a four-point arrowhead. Both lines share
 * one material, which is created in Awake and destroyed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
	// Stake hints visible only to their owner.  A blue ring around the
	// ember shows grab range, and a pale blue trajectory shows the held
	// strike impulse.  Spectators draw none of them.
	public sealed class EmberActionHints : MonoBehaviour
	{
		public Courtyard world;
		private LineRenderer grab, strike;
		private Material material;
		private readonly StrikeTrajectory trajectory = new StrikeTrajectory();
		/// <summary>
		/// Buffer that trajectory.Sample writes into; pathCount keeps how many entries the last
		/// call filled.
		/// </summary>
		private readonly Vector3[] path = new Vector3[72];
		private int pathCount;
		public int StrikeContacts => trajectory.Contacts;
		public bool GrabVisible =>
			grab != null && grab.enabled;
		public bool StrikeVisible =>
			strike != null && strike.enabled;
		public Vector3 StrikeStart => strike.GetPosition(0);
		public Vector3 StrikeEnd =>
			strike.GetPosition(Mathf.Max(1, pathCount - 1));

		private void Awake() {
			material = new Material(
				Resources.Load<Shader>(CourtyardGen.StakeRimShader));
			material.SetFloat(
				CourtyardGen.StakeRimBonus, 0f);
			// With 33 points and loop on, points 0 and 32 land on the same angle, so the ring
			// closes.
			grab = Make(CourtyardGen.NameGrabHint, 33, 0.035f);
			grab.loop = true;
			// The 6 points are only initial; each draw resets positionCount to pathCount + 4.
			strike = Make(CourtyardGen.NameStrikeHint, 6, 0.035f);
		}
		private LineRenderer Make(string name, int points, float width) {
			var go = new GameObject(name);
			go.transform.SetParent(transform, false);
			// Layer 2 is Unity's built-in Ignore Raycast layer, so the hint objects stay out of
			// raycasts.
			go.layer = 2;
			var line = go.AddComponent<LineRenderer>();
			line.sharedMaterial = material;
			line.useWorldSpace = true;
			line.positionCount = points;
			line.widthMultiplier = width;
			line.shadowCastingMode = ShadowCastingMode.Off;
			line.receiveShadows = false;
			line.enabled = false;
			return line;
		}
		private void OnEnable() {
			RenderPipelineManager.beginCameraRendering += BeforeCamera;
		}
		private void OnDisable() {
			RenderPipelineManager.beginCameraRendering -= BeforeCamera;
			Hide();
		}
		private void OnDestroy() {
			if (material != null)
				Destroy(material);
		}
		private void Hide() {
			if (grab != null) grab.enabled = false;
			if (strike != null) strike.enabled = false;
		}
		private void BeforeCamera(ScriptableRenderContext context,
				Camera camera) {
			DrawForCamera(camera);
		}

		// Shows the hints only when the camera belongs to an active local wizard.
		public void DrawForCamera(Camera camera) {
			// The two line renderers are shared by every camera, so hiding first keeps one
			// camera's hints from showing in the next camera's pass.
			Hide();
			if (world == null || camera == null || !world.isActiveAndEnabled ||
					OnlineRoom.Watching ||
					world.Menu == null || !world.Menu.HasSession ||
					world.Menu.IsOpen || world.Trials.MenuOpen ||
					world.Trials.PresentationBusy ||
					(world.GoalReplays?.Showing ?? false) ||
					ArrivalCurtain.Up) return;
			WizardMotor wizard = null;
			for (int i = 0;
					i < Mathf.Min(6, world.Wizards.Length);
					i++) {
				if (world.Wizards[i]?.view != null &&
						world.Wizards[i].view.GetComponent<Camera>() == camera) {
					wizard = world.Wizards[i];
					break;
				}
			}
			// Wizards with Network or Synthetic bindings are not driven locally, so they get no
			// hints.
			if (wizard == null || wizard.Parked || wizard.Downed ||
					wizard.input == null || wizard.input.Paused ||
					wizard.input.binding == InputBinding.Network ||
					wizard.input.binding == InputBinding.Synthetic) return;
			var ember = wizard.ember;
			if (ember == null || !ember.tuning.stakes) return;

			var body = NetworkSimulation.RenderPosition(
				ember.transform);
			if (ember.GrabHintAvailable(wizard)) {
				// A camera-facing ring around the ember shows the grab range.
				grab.enabled = true;
				grab.startColor = grab.endColor =
					new Color(.35f, .88f, 1f, .7f);
				var right = camera.transform.right;
				var up = camera.transform.up;
				for (int i = 0; i < grab.positionCount; i++) {
					// Dividing by positionCount - 1 (32) spreads the angle from 0 to 2π in steps
					// of about 0.196 radians.
					var angle = i * Mathf.PI * 2f /
						(grab.positionCount - 1);
					grab.SetPosition(i, body + (right * Mathf.Cos(angle) +
						up * Mathf.Sin(angle)) * 0.38f);
				}
			}
			// If there is no strike preview, the grab ring drawn above stays visible on its own.
			if (!ember.TryStrikePreview(wizard, out var impulse)) return;
			var visibleScale = CameraPreferences.ClampStrikeVectorScale(
				wizard.view.Settings.strikeVectorScale);
			strike.widthMultiplier = 0.035f * visibleScale;
			strike.enabled = true;
			strike.startColor = strike.endColor =
				new Color(.65f, .85f, 1f, .85f);
			pathCount = trajectory.Sample(
				ember.GetComponent<SphereCollider>(), ember.Body.position,
				impulse, ember.tuning.emberGravity, ember.Body.linearDamping,
				1.5f * visibleScale, path);
			// Fewer than two samples cannot form a segment or an arrowhead direction.
			if (pathCount < 2) {
				strike.enabled = false;
				return;
			}
			// The line starts at the ember's rendered position.
			path[0] = body;
			var end = path[pathCount - 1];
			var incoming = end - path[pathCount - 2];
			var side = Vector3.Cross(
				incoming.normalized, camera.transform.forward);
			var sideUnit = side.normalized;
			// If the final segment runs along the camera's view direction, the cross product is
			// near zero, so the barbs spread along the wizard's right instead.
			if (sideUnit.sqrMagnitude < .01f)
				sideUnit = wizard.BodyRotation * Vector3.right;
			// Four extra points draw an arrowhead at the end of the path.
			strike.positionCount = pathCount + 4;
			for (int i = 0; i < pathCount; i++)
				strike.SetPosition(i, path[i]);
			var fork = 0.2f * visibleScale;
			var remainingFork = fork;
			var terminalSource = end;
			// Walks back along the path by arc length fork to find the arrowhead base. With fork
			// 0.2, a last segment of 0.05 and a previous one of 0.3, the base moves to path[n-2]
			// and then 0.15 further toward path[n-3].
			for (int i = pathCount - 2; i >= 0 && remainingFork > 0f; i--) {
				var distance = Vector3.Distance(
					terminalSource, path[i]);
				if (distance > remainingFork) {
					terminalSource = Vector3.MoveTowards(
						terminalSource, path[i], remainingFork);
					remainingFork = 0f;
				} else {
					terminalSource = path[i];
					remainingFork -= distance;
				}
			}
			// A path shorter than fork leaves remainingFork above zero, so the barbs shrink to
			// match. The full case gives 0.2 × 0.55 = 0.11.
			var outward = (fork - remainingFork) * 0.55f;
			// The order barb, tip, barb, tip lets one continuous line draw both barbs.
			strike.SetPosition(pathCount,
				terminalSource + sideUnit * outward);
			strike.SetPosition(pathCount + 1, end);
			strike.SetPosition(pathCount + 2,
				terminalSource - sideUnit * outward);
			strike.SetPosition(pathCount + 3, end);
		}
	}
}
