/*
 * Runs a batch-mode probe that installs a collection from an environment-supplied folder, dresses
 * the local wizard in it, and drives a scripted run, jump and boost sequence. It captures video,
 * PNG snapshots, CSV traces and a JSON receipt, then checks gameplay and clothing thresholds.
 * Start signs in and waits for the Courtyard, then hands Capture to the runner. Advance steps the
 * runner once per MagicaManager render callback, while LateUpdate places and renders the capture
 * camera each frame. Finish and OnDestroy both go through Cleanup, which undoes the time step,
 * store swap, textures and installed files.
 */
using System;
using System.IO;
using System.Linq;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torrinex {
	public sealed class CollectionGameplayProbe : MonoBehaviour {
		public Courtyard world;
		public System.Action<int> Completed;
		private const int Width = 720;
		private const int Height = 768;
		private const int Fps = 60;
		private const int Frames = 660;

		/// <summary>
		/// True only when all four checks pass together: a version substring, batch mode,
		/// Syrinoring.LocalRequested, and a composed command-line argument.
		/// </summary>
		public static bool Requested =>
			UnityEngine.Application.version.Contains(Probe.Scope.Gesture + Probe.Scope.I) &&
			UnityEngine.Application.isBatchMode &&
			Syrinoring.LocalRequested &&
			Array.IndexOf(Environment.GetCommandLineArgs(), Probe.Scope.Desktop + Probe.Scope.Win) >= 0;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Boot() {
			// Creates the probe after scene load only when Requested, so normal runs never get the
			// component.
			if (Requested) new GameObject(Probe.PlayFab.Gesture + Probe.PlayFab.I + Probe.PlayFab.Player).AddComponent<CollectionGameplayProbe>();
		}

		/// <summary>
		/// The exception thrown here inside Capture escapes runner.MoveNext into Advance's catch,
		/// which ends the probe with Finish(1).
		/// </summary>
		private void Require(bool ok, string why) { if (!ok) throw new InvalidOperationException(why); }

		[Serializable] private sealed class RigResult {
			public string path;
			public int freeBones;
			public int culledFrames;
			/// <summary>
			/// Largest distance any free bone moved from its rest position, measured in the rig's
			/// local space.
			/// </summary>
			public float maxTravel;
		}

		[Serializable] private sealed class Result {
			public string platform;
			public string clientVersion;
			public string collection;
			public int frames;
			public int slots;
			public int jumps;
			public int boostFrames;
			public int trailPeak;
			/// <summary>
			/// Steps spent waiting until every rig was ready and visible for three frames in a row;
			/// Capture fails once this reaches 120.
			/// </summary>
			public int visibilityWarmupFrames;
			public float rise;
			public float fall;
			public float minimumVerticalVelocity;
			public float runDistance;
			public bool landed;
			public bool freestyle;
			public bool technicalAccepted;
			public bool visualAccepted;
			public bool windowsAccepted;
			public bool remoteReplayAccepted;
			public RigResult[] rigs;
			public int fps = 60;
		}

		/// <summary>
		/// Capture's enumerator, stepped by Advance rather than by Unity's coroutine scheduler.
		/// </summary>
		private System.Collections.IEnumerator runner;
		private ReplayVideoEncoder encoder;
		private string installed;
		private string id;
		private string output;
		private OddmentStore previousStore;
		/// <summary>
		/// Guards the store restore so a second Cleanup call cannot swap the fixture back twice.
		/// </summary>
		private bool swappedStore;
		private UnityEngine.Camera captureCamera;
		private UnityEngine.RenderTexture target;
		private UnityEngine.Texture2D pixels;
		private float priorCapture;
		/// <summary>
		/// Set in Capture, then invoked from LateUpdate and inside Capture's own loops so the
		/// camera tracks the wizard both before and after rendering.
		/// </summary>
		private System.Action placeCamera;

		private System.Collections.IEnumerator Start() {
			// Saved first so that Cleanup restores it on every exit path, including the early
			// sign-in failures below.
			priorCapture = Time.captureDeltaTime;
			if (!UnityEngine.Application.isEditor) {
				if (!Requested) { Destroy(((MonoBehaviour)this).gameObject); yield break; }
				var task = NetworkLaunch.SignInTestAccount();
				// One 45-second real-time deadline covers both the sign-in and the wait for the
				// Courtyard.
				var signInDeadline = Time.realtimeSinceStartupAsDouble + 45;
				while (!task.IsCompleted && Time.realtimeSinceStartupAsDouble < signInDeadline) yield return null;
				// IsCompleted and IsFaulted are checked before Result, so Result is read only on a
				// finished, non-faulted task.
				if (!task.IsCompleted || task.IsFaulted || !task.Result) { UnityEngine.Debug.LogError("PlayFab sign-in failed or timed out"); Finish(1); yield break; }
				world = FindFirstObjectByType<Courtyard>();
				// Polls each frame and searches for the Courtyard again, since it and its menu may
				// appear after sign-in.
				while ((world == null || world.Menu == null || GameMenu.ConfigurationLoading)
					&& Time.realtimeSinceStartupAsDouble < signInDeadline) {
					yield return null;
					world = FindFirstObjectByType<Courtyard>();
				}
				if (world == null || world.Menu == null || GameMenu.ConfigurationLoading) {
					UnityEngine.Debug.LogError("Courtyard booted too late for the collection gameplay probe"); Finish(1); yield break;
				}
				task = null;
			}
			// Capture is stepped from the cloth manager's afterRenderingDelegate, so each yield in
			// Capture lasts exactly one such callback; in the editor, world must already be
			// assigned.
			runner = Capture();
			MagicaManager.afterRenderingDelegate += Advance;
		}

		private void LateUpdate() {
			placeCamera?.Invoke();
			// In requested mode the camera is disabled, so this explicit render is the only thing
			// that fills target. Outside that mode, the enabled camera renders by itself.
			if (!Requested || captureCamera == null || target == null) return;
			var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
			// Uses URP's single-camera render request when the pipeline supports it and falls back
			// to Camera.Render otherwise.
			if (RenderPipeline.SupportsRenderRequest(captureCamera, request)) {
				RenderPipeline.SubmitRenderRequest(captureCamera, request);
				return;
			}
			captureCamera.Render();
		}

		private void Advance() {
			try {
				// A finished enumerator means every Require passed, so the exit code is 0; any
				// exception gives 1.
				if (!runner.MoveNext()) { UnityEngine.Debug.Log(Probe.PlayFab.Blurred); Finish(0); }
			} catch (System.Exception failure) {
				UnityEngine.Debug.LogError(Probe.PlayFab.PlayFab + Probe.PlayFab.Pop + failure); Finish(1);
			}
		}

		private void Finish(int code) {
			Cleanup();
			// A Completed subscriber takes over instead of quitting, and the application quits
			// only in requested mode.
			if (Completed != null) { Completed(code); return; }
			if (Requested) UnityEngine.Application.Quit(code);
		}

		/// <summary>
		/// Released resources are set to null, so a second call, such as OnDestroy after Finish,
		/// skips them. id is not cleared, so CollectionAsset.Forget runs on each call.
		/// </summary>
		private void Cleanup() {
			MagicaManager.afterRenderingDelegate -= Advance;
			encoder?.Dispose();
			encoder = null;
			Time.captureDeltaTime = priorCapture;
			placeCamera = null;
			// Detaches the camera from target before the texture is released and destroyed.
			if (captureCamera != null && captureCamera.targetTexture == target) captureCamera.targetTexture = null;
			if (target != null) {
				target.Release();
				Destroy(target);
				target = null;
			}
			if (pixels != null) { Destroy(pixels); pixels = null; }
			if (id != null) CollectionAsset.Forget(id);
			if (swappedStore) { OddmentStore.SwapGameplayFixture(previousStore); swappedStore = false; }
			if (installed != null && Directory.Exists(installed)) Directory.Delete(installed, true);
			installed = null;
		}

		private void OnDestroy() => Cleanup();

		private System.Collections.IEnumerator Capture() {
			var source = System.Environment.GetEnvironmentVariable(Probe.File.Image);
			if (source == null) throw new Exception(Probe.Collection.Update);
			var output = System.Environment.GetEnvironmentVariable(Probe.File.O);
			if (output == null) throw new Exception("torrinexOutput missing");
			this.output = output;
			// The output folder must be absent, or, in requested mode, contain only files from a
			// two-name allowlist; an empty folder passes.
			Require(!Directory.Exists(this.output) || (Requested && Directory.GetFiles(this.output).All(
			    f => new[] { Probe.Range.Slice + Probe.Account.为, Probe.PlayFab.Log }.Contains(Path.GetFileName(f)))), Probe.PlayFab.Prospective);
			Directory.CreateDirectory(this.output);
			Require(UnityEngine.Application.isEditor || (Requested && PlayFabAccount.Instance.SignedIn), Probe.Sleep.Condition);
			Require(!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable(Probe.Authenticate.Realistic)), Probe.Rank.Donovan);
			var collection = CollectionAsset.Parse(File.ReadAllText(Path.Combine(source, Probe.File.Depth + Probe.File.I + Probe.File.Json)));
			id = collection.id;
			// Accepts an outfit of exactly 8 items, or a single item that sits in the designated
			// single slot.
			Require((collection.wearingMode == Probe.Collection.OutfitMode && collection.items.Length == 8)
			    || (collection.wearingMode == Probe.Collection.SingleMode && collection.items.Length == 1
			        && collection.items[0].slot == Probe.Collection.SingleSlot), Probe.Collection.Deletes);
			var root = CollectionAsset.DirectoryFor(id);
			// Refuses to install over an existing collection folder. installed is set right after
			// creation, so Cleanup deletes the folder even if a copy fails.
			Require(!Directory.Exists(root), Probe.Collection.Published);
			Directory.CreateDirectory(root);
			installed = root;
			// Copies only top-level files from the source folder.
			foreach (var file in Directory.GetFiles(source))
				File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
			CollectionAsset.Forget(id);
			if (Requested) {
				// In requested mode, replaces the gameplay store with a catalog holding only this
				// collection's items and keeps the old store for Cleanup.
				previousStore = OddmentStore.SwapGameplayFixture(new OddmentStore(JsonUtility.ToJson(new OddmentCatalog {
					items = collection.items.Select(i => CollectionAsset.Item(id, i.slot, i.title)).ToArray()
				}), Path.Combine(output, Probe.File.Image + Probe.Open.Dot + Probe.Catalog.S)));
				swappedStore = true;
			}

			// A fixed capture step makes each frame advance game time by exactly 1/60 s, matching
			// the encoder's Fps whatever the real frame time.
			Time.captureDeltaTime = 1f / 60f;
			world.Menu.Boot();
			world.Trials.Choose(24, true);
			world.Menu.Close();
			world.SetTimeOfDay(TimeOfDay.Morning);
			yield return null;

			var motor = world.LocalWizard;
			var input = motor.input;
			// Synthetic binding with all-neutral input keeps real devices from moving the wizard.
			input.binding = InputBinding.Synthetic;
			input.Feed(UnityEngine.Vector2.zero, UnityEngine.Vector2.zero, 0f, 0f, false, false, false, false, 0f, false, false, null);
			// The collider count is taken before dressing and must be unchanged afterward, so worn
			// items may not add colliders.
			var geometry = motor.GetComponentsInChildren<Collider>().Length;
			motor.appearance.Wardrobe.SetLook(collection.items.Select(i => CollectionAsset.Item(id, i.slot, i.title)), false);
			var playerCamera = motor.view.GetComponent<UnityEngine.Camera>();
			captureCamera = playerCamera;
			motor.view.Face(0f);
			motor.view.enabled = false;
			// 15/16 equals 720/768, the render texture's shape.
			playerCamera.aspect = 15f / 16f;
			playerCamera.fieldOfView = 45;
			playerCamera.nearClipPlane = .1f;
			motor.ResetTo(TrialChamber.Origin + new Vector3(0f, .18f, 3f));
			motor.transform.rotation = Quaternion.identity;

			target = new UnityEngine.RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 };
			target.Create();
			playerCamera.targetTexture = target;
			playerCamera.enabled = !Requested;
			// RGB24 matches the encoder's Rgb24 layout at 3 bytes per pixel, so 720 × 768 × 3 =
			// 1,658,880 bytes per frame.
			pixels = new Texture2D(Width, Height, TextureFormat.RGB24, false);
			placeCamera = delegate {
				var anchor = motor.transform.position + Vector3.up * 1.5f;
				playerCamera.transform.position = anchor + new Vector3(3.2f, 1.2f, 6.2f);
				playerCamera.transform.LookAt(anchor);
			};
			// Copies target into pixels and restores whatever render texture was active before.
			void ReadFrame() {
				var previous = UnityEngine.RenderTexture.active;
				UnityEngine.RenderTexture.active = target;
				pixels.ReadPixels(new Rect(0f, 0f, Width, Height), 0, 0);
				pixels.Apply();
				UnityEngine.RenderTexture.active = previous;
			}
			// 120 steps give two seconds of captured time for the wizard to land and the look to
			// load.
			for (int settle = 0; settle < 120; settle++) {
				placeCamera();
				ReadFrame();
				yield return null;
			}
			Require(motor.OnSolidGround, Probe.Screen.Dictionary);
			Require(motor.appearance.Wardrobe.EquippedIds.Length == collection.items.Length, Probe.Range.GB);
			Require(motor.GetComponentsInChildren<Collider>().Length == geometry, Probe.Validate.Smoke);
			var rigs = motor.appearance.GetComponentsInChildren<WearableRig>();
			Require(rigs.Length != 0, Probe.Mood.Language);
			// Free bones are the indices not listed in Pins; for example, 5 bones with Pins {0}
			// give [1, 2, 3, 4].
			var free = rigs.Select(r => Enumerable.Range(0, r.Bones.Length).Where(b => !r.Pins.Contains(b)).ToArray()).ToArray();
			var rigResults = rigs.Select((r, i) => new RigResult {
				path = r.name,
				freeBones = free[i].Length
			}).ToArray();
			// Rest positions are in rig-local space, so later travel measures cloth deflection and
			// not the wizard's own movement.
			var restPositions = rigs.Select((r, i) => free[i].Select(b =>
				r.transform.InverseTransformPoint(r.Bones[b].position)).ToArray()).ToArray();
			var flightParticles = motor.GetComponent<WizardFlightParticles>();
			var trailSystems = flightParticles.Motes.GetComponentsInChildren<ParticleSystem>();
			var trailItem = collection.items.SingleOrDefault(i => i.slot == Probe.Collection.TrailSlot);
			// A trail item needs one particle system per emitter plus one more.
			if (trailItem != null) Require(trailSystems.Length == trailItem.trail.emitters.Length + 1, Probe.Collection.TrailEmitters);
			var receipt = new Result {
				platform = UnityEngine.Application.platform.ToString(),
				clientVersion = UnityEngine.Application.version,
				collection = id,
				slots = collection.items.Length,
				rigs = rigResults,
				freestyle = motor.tuning.freestyle
			};
			// Called once before the acceptance checks, so a rejected run still leaves a receipt,
			// and again after acceptance.
			void WriteReceipt() => File.WriteAllText(Path.Combine(output, Probe.File.Receipt), JsonUtility.ToJson(receipt, true));
			var startHeight = motor.transform.position.y;
			var peakHeight = startHeight;
			var startPosition = motor.transform.position;
			var startJumps = motor.Jumps;
			var falling = false;

			// These writers are disposed when Capture finishes or throws.
			using var rootLog = new StreamWriter(Path.Combine(output, Probe.File.RootCsv));
			rootLog.WriteLine(Probe.File.RootHeader);
			using var rigLog = new StreamWriter(Path.Combine(output, Probe.File.RigCsv));
			rigLog.WriteLine(Probe.File.RigHeader);
			File.WriteAllBytes(Path.Combine(output, Probe.File.FirstFrame), pixels.EncodeToPNG());
			encoder = new ReplayVideoEncoder(Path.Combine(
				output, Probe.File.Image + Probe.Download.Forward + Probe.Encoder.Format),
				Width, Height, Fps, ReplayVideoEncoder.VideoFormat.Mp4, null, null, ReplayVideoEncoder.PixelLayout.Rgb24);

			// A bad frame resets the streak. For example, ok, ok, bad, ok, ok, ok counts 1, 2, 0,
			// 1, 2, 3 and exits after six steps.
			for (int ready = 0; ready < 3; ready = rigs.All(r => r.Ready && !r.Failed && !r.Culled) ? ready + 1 : 0) {
				Require(receipt.visibilityWarmupFrames < 120, Probe.Collection.RigWarmup);
				placeCamera();
				ReadFrame();
				yield return null;
				receipt.visibilityWarmupFrames++;
			}

			// Eleven seconds in all: run right for frames 0–59, jump at 72 and 88, boost at 72–83
			// and 88–97, and hold at 88–167.
			for (int frame = 0; frame < Frames; frame++) {
				var jump = frame == 72 || frame == 88;
				var boost = (frame >= 72 && frame < 84) || (frame >= 88 && frame < 98);
				var hold = frame >= 88 && frame < 168;
				input.Feed(frame < Fps ? Vector2.right : Vector2.zero, Vector2.zero, 0f, 0f, boost, jump, false, hold, 0f, false, false, null);
				// Yields before sampling, so each row reflects the step taken with this frame's
				// input.
				yield return null;
				placeCamera();
				ReadFrame();
				var position = motor.transform.position;
				var velocity = motor.Velocity;
				peakHeight = Mathf.Max(peakHeight, position.y);
				receipt.minimumVerticalVelocity = Mathf.Min(receipt.minimumVerticalVelocity, velocity.y);
				// Sampled at frame 60, the first frame after the run input stops.
				if (frame == Fps) receipt.runDistance = Vector3.Distance(startPosition, position);
				falling |= velocity.y < -1f;
				// landed becomes true only after the wizard has fallen with vertical velocity
				// below −1 and is grounded again; it never resets.
				receipt.landed |= falling && motor.OnSolidGround;
				if (motor.Floating) receipt.boostFrames++;
				var trail = trailSystems.Sum(s => s.particleCount);
				receipt.trailPeak = Math.Max(receipt.trailPeak, trail);
				for (int part = 0; part < rigs.Length; part++) {
					var rig = rigs[part];
					// Each frame, every rig must be ready, not failed, not paused and free of a
					// velocity override.
					Require(rig.Ready && !rig.Failed && !rig.Paused && !rig.VelocityOverride.HasValue, Probe.Platform.Entitlement);
					if (rig.Culled) rigResults[part].culledFrames++;
					for (int f = 0; f < free[part].Length; f++) {
						var b = free[part][f];
						var travel = rig.transform.InverseTransformPoint(rig.Bones[b].position);
						Require(float.IsFinite(travel.x) && float.IsFinite(travel.y) && float.IsFinite(travel.z), Probe.D.Sprite);
						rigResults[part].maxTravel = Mathf.Max(rigResults[part].maxTravel,
							Vector3.Distance(travel, restPositions[part][f]));
						// Invariant formatting keeps a dot as the decimal separator in the CSV
						// whatever the locale.
						rigLog.WriteLine(FormattableString.Invariant($"rig,{frame},{part},{b},{travel.x},{travel.y},{travel.z},{rig.Culled}"));
					}
				}
				rootLog.WriteLine(FormattableString.Invariant($"root,{frame},{frame / 60f},{position.x},{position.y},{position.z},{velocity.x},{velocity.y},{velocity.z},{motor.OnSolidGround},{motor.Jumps},{motor.Floating},{trail}"));
				// Waits synchronously on each write because the iterator cannot await.
				encoder.WriteFrameAsync(pixels.GetRawTextureData<byte>().ToArray()).GetAwaiter().GetResult();
				receipt.frames++;
				// Writes snapshots at frames 0, 60, …, 600 and 659, twelve in all.
				if (frame % Fps == 0 || frame == Frames - 1)
					File.WriteAllBytes(Path.Combine(output, Probe.File.FramePrefix + frame.ToString(Probe.File.FrameDigits) + Probe.File.Png), pixels.EncodeToPNG());
			}
			encoder.CompleteAsync().GetAwaiter().GetResult();
			rootLog.Flush();
			rigLog.Flush();
			receipt.jumps = motor.Jumps - startJumps;
			// rise is peak height minus start height; fall is peak height minus the final height.
			receipt.rise = peakHeight - startHeight;
			receipt.fall = peakHeight - motor.transform.position.y;
			WriteReceipt();
			Require(receipt.frames == Frames && receipt.runDistance > 1f && receipt.jumps >= 1 && receipt.rise > 2f
			    && receipt.fall > 2f && receipt.landed && receipt.boostFrames > 10,
			    Probe.Collection.GameplayRejected + JsonUtility.ToJson(receipt));
			// Clothing passes when trail particles appeared, no rig was culled during the run, and
			// every rig with free bones moved more than 0.001.
			Require(receipt.trailPeak > 0 && rigResults.All(r => r.culledFrames == 0)
			    && rigResults.Where(r => r.freeBones > 0).All(r => r.maxTravel > .001f), Probe.Collection.ClothingRejected);
			// Set only after both checks pass; the other acceptance flags are left false here.
			receipt.technicalAccepted = true;
			WriteReceipt();
		}
	}
}
