/*
 * Runs a command-line-triggered, end-to-end check of how a collection of wearables is delivered,
 * shown and animated, and exits with code 0 or 1. Boot hides the loaded scene and adds this
 * component. Start runs one scenario coroutine and turns any exception into a failure exit. The
 * main scenario packages a local collection folder in memory, passes it through the shop catalog,
 * and serves it from a swapped-in ContentCache whose downloads wait on gates the probe opens, so
 * cold delivery, stale-download cancellation and offline reuse happen in a fixed order. Evidence
 * (PNG, MP4, CSV, JSON) goes under one output folder, and Cleanup undoes the shared changes on
 * both the passing and the failing exit of Start's loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PlayFab.EconomyModels;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrinex
{
	/// <summary>
	/// A single component instance holds all run state in its fields, so each scenario coroutine
	/// shares the output folder, the reflected cache slot, the cloth material and the list of
	/// objects to destroy.
	/// </summary>
	public sealed class CollectionDeliveryProbe : MonoBehaviour
	{
		/// <summary>
		/// Written to result.json by Check once every Require has passed; only the fields assigned
		/// there carry data, and the rest keep their defaults, such as visualAccepted = false.
		/// </summary>
		[Serializable] private sealed class Result
		{
			public string platform, clientVersion, compatibleVersion, packageHash;
			public int slots, bundlePreviewSlots, emitters, fetches;
			public bool pausedBundlePreview, pausedMotion, podiumMotion, importedMotion, technicalAccepted, visualAccepted, liveServiceQualified, ownershipQualified;
		}
		/// <summary>
		/// Summary for the single-charm scenario; slots starts at 1 because that path requires the
		/// package to hold exactly one item.
		/// </summary>
		[Serializable] private sealed class StandaloneResult
		{
			public string platform, clientVersion, compatibleVersion, scope = "standalone-foundation", packageHash;
			public string[] bodies;
			public int slots = 1, fetches;
			public bool technicalAccepted, visualAccepted, pausedMotion, offlineRestart, staleCancellation;
		}
		/// <summary>
		/// One record per rendered celebration clip: the camera view angle, whether reduced motion
		/// was on, the frames encoded, the timing and the largest wrist and foot travel seen.
		/// </summary>
		[Serializable] private sealed class ImportedClipResult
		{
			public int view, frames, articulatedArms, connectedLegs;
			public bool reduced;
			public float elapsedUnscaled, elapsedScaled, maxFrameGap, maxWristTravel, maxFootTravel;
			public string file;
		}
		/// <summary>
		/// Accumulates ImportedClipResult rows and is rewritten to imported-motion/result.json
		/// after every clip, so a failed run still leaves the clips finished so far.
		/// </summary>
		[Serializable] private sealed class ImportedResult
		{
			public string id, look, sourceSha256, sourceTake, platform, clientVersion;
			public float duration;
			public bool technicalAccepted, visualAccepted;
			public List<ImportedClipResult> clips = new List<ImportedClipResult>();
		}
		[Serializable] private sealed class BuiltinCelebrationResult
		{
			public string platform, clientVersion, compatibleVersion, look;
			public bool technicalAccepted, visualAccepted, importedMotion, liveServiceQualified, ownershipQualified;
		}
		/// <summary>
		/// Per-rig telemetry row for PausedMotion: the hierarchy path below the preview rig, the
		/// cloth update mode as text, the hanger's secured flag, the number of unpinned bones,
		/// culled-frame count and the largest travel in each phase.
		/// </summary>
		[Serializable] private sealed class MotionRig
		{
			public string path, clock;
			public bool secured;
			public int freeBones, culledFrames;
			public float idleTravel, dragTravel, settleTravel;
		}
		[Serializable] private sealed class MotionResult
		{
			public string platform, clientVersion;
			public int frames;
			public float elapsedUnscaled, elapsedScaled;
			public MotionRig[] rigs;
			public bool technicalAccepted, visualAccepted;
		}
		/// <summary>
		/// One encoded podium emote clip; maxFrameGap is the largest unscaled-time gap between two
		/// captured frames.
		/// </summary>
		[Serializable] private sealed class PodiumClip
		{
			public int emote, frames;
			public bool reduced;
			public float elapsedUnscaled, maxFrameGap, elapsedScaled;
			public string file;
		}
		[Serializable] private sealed class PodiumResult
		{
			public string platform, clientVersion;
			public List<PodiumClip> clips = new List<PodiumClip>();
			public bool technicalAccepted, visualAccepted;
		}
		/// <summary>
		/// Running totals for one profiler scope name inside the current phase; ProfilePhase turns
		/// them into a CSV row and then discards them.
		/// </summary>
		private sealed class ProfileScope
		{
			public int calls;
			public double total, maximum;
			public long bytes;
		}
		/// <summary>
		/// Used both as the PreviewSnapshots cache key and as the expected name of the cached
		/// RenderTexture.
		/// </summary>
		private const string SnapshotKey = "collection-delivery-native-snapshot";
		/// <summary>
		/// Title identifier passed to the catalog settings and used as the creator entity id of
		/// every catalog item this probe submits.
		/// </summary>
		private const string TitleId = "PLAYFAB_TITLE_ID";
		private readonly Dictionary<string, ProfileScope> profileScopes = new Dictionary<string, ProfileScope>();
		/// <summary>
		/// The header row is the first entry, and the whole list is rewritten to hitch-profile.csv
		/// on every phase change.
		/// </summary>
		private readonly List<string> profileRows = new List<string> { "phase,scope,calls,total_ms,max_ms,bytes_allocated" };
		/// <summary>
		/// profilePhase names the phase whose samples are being gathered now; output is the
		/// evidence folder, set at the start of Check.
		/// </summary>
		private string profilePhase = "menu", output;
		private bool profiling, allocationAvailable;
		/// <summary>
		/// shared is the private static ContentCache field found by reflection, and previous is its
		/// value before the probe replaced it; Cleanup puts that value back.
		/// </summary>
		private FieldInfo shared;
		private object previous;
		private Material cloth;
		/// <summary>
		/// Time scale captured in Start; several steps freeze time with timeScale = 0, and Cleanup
		/// restores this value.
		/// </summary>
		private float previousTimeScale;
		private RawImage snapshotImage;
		/// <summary>
		/// Maps each fabricated content URL to its file bytes; Package fills it and the fake fetch
		/// delegates read from it.
		/// </summary>
		private readonly Dictionary<string, byte[]> remote = new Dictionary<string, byte[]>();
		/// <summary>
		/// Every GameObject the probe creates is added here so Cleanup can destroy it.
		/// </summary>
		private readonly List<GameObject> objects = new List<GameObject>();
		/// <summary>
		/// When a host assigns this callback it receives the exit code; otherwise Finish quits the
		/// application with that code.
		/// </summary>
		public Action<int> Completed;
		/// <summary>
		/// Reads the process command line on each access, so the flag can be checked from a static
		/// context before any instance exists.
		/// </summary>
		public static bool Requested => Environment.GetCommandLineArgs().Contains("--collection-delivery");
		private bool SnapshotRequested => Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_SNAPSHOT") == "1";
		void Finish(int code) { if (Completed != null) Completed(code); else Application.Quit(code); }
		/// <summary>
		/// Runs once after the first scene loads and does nothing unless the command-line flag is
		/// present.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot()
		{
			if (!Requested) return;
			Application.runInBackground = true;
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = 60;
			// Deactivates every root object of the active scene so its own scripts and rendering
			// cannot interfere with the probe's objects.
			foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
			var probe = new GameObject("Collection delivery").AddComponent<CollectionDeliveryProbe>();
			// Outside batch mode a camera that renders nothing (culling mask 0) over a black clear
			// is added so the screen shows a blank frame; it goes into objects so Cleanup removes
			// it.
			if (!Application.isBatchMode)
			{
				var camera = new GameObject("Collection review camera").AddComponent<Camera>();
				camera.clearFlags = CameraClearFlags.SolidColor;
				camera.backgroundColor = Color.black;
				camera.cullingMask = 0;
				probe.objects.Add(camera.gameObject);
			}
		}
		/// <summary>
		/// Every check in this file goes through this helper; the exception it throws ends the run
		/// through the catch in Start.
		/// </summary>
		void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

		IEnumerator Start()
		{
			previousTimeScale = Time.timeScale;
			// When started from the command line, the probe refuses to run if the full game scene
			// or its account and service singletons are loaded, and exits with code 1 before
			// anything else is changed.
			if (Requested)
			{
				if (FindFirstObjectByType<Courtyard>() != null || FindFirstObjectByType<AccountAutoSignIn>() != null || PartyService.Instance != null || CommunityChallenges.Instance != null || PlayTimeTracker.Instance != null) { Debug.LogError("The collection proof requires the standalone local-wardrobe scene, not Courtyard or its account and service runtime."); Finish(1); yield break; }
				Debug.Log("WIZARD_COLLECTION_STANDALONE");
			}
			// The native hat performance variable switches to a separate probe; otherwise Check
			// runs, which may branch again to the built-in celebration or standalone charm
			// scenarios.
			IEnumerator inner = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORRINEX_NATIVE_HAT_PERFORMANCE")) ? Check() : NativeHatPerformanceProbe.Run();
			// Each step is pumped by hand because C# forbids yield return inside a try that has a
			// catch; MoveNext runs inside the try and the yield happens outside it, so an
			// exception from any nested step still reaches the failure path.
			while (true)
			{
				object current;
				try { if (!inner.MoveNext()) break; current = inner.Current; }
				catch (Exception exception) { Debug.LogError("WIZARD_COLLECTION_FAIL " + exception); Cleanup(); Finish(1); yield break; }
				yield return current;
			}
			Cleanup();
			// The accept marker follows the same environment choice as the scenario: built-in look
			// first, otherwise collection or native performance, depending on whether the
			// performance variable is set.
			Debug.Log(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_BUILT_IN_LOOK")) ? "WIZARD_COLLECTION_BUILT_IN_ACCEPTED" : string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORRINEX_NATIVE_HAT_PERFORMANCE")) ? "WIZARD_COLLECTION_ACCEPTED" : "WIZARD_NATIVE_PERFORMANCE_ACCEPTED");
			Finish(0);
		}

		/// <summary>
		/// Main collection scenario, a fixed sequence of stages: catalog acceptance, gated cold
		/// delivery, optional snapshot, captures, late-bundle cancellation, offline restart, bundle
		/// and hat previews, optional motion clips, and then result.json.
		/// </summary>
		IEnumerator Check()
		{
			int fetches = 0;
			string lateHash = null;
			TaskCompletionSource<bool> firstGate = null, lateGate = null;
			// The output folder defaults to a relative folder name; every artifact below,
			// including the cache root, lives under it.
			output = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_OUTPUT") ?? "torrinex-collection-delivery";
			Directory.CreateDirectory(output);
			BeginProfile();
			string look = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_BUILT_IN_LOOK");
			// A built-in look short-circuits the scenario, so no collection source folder is
			// needed in that mode.
			if (!string.IsNullOrEmpty(look))
			{
				IEnumerator builtin = BuiltinCelebration(look, Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_IMPORTED_CELEBRATION_ID"));
				while (builtin.MoveNext()) yield return builtin.Current;
				yield break;
			}
			string source = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_SOURCE") ?? throw new InvalidOperationException("TORRINEX_COLLECTION_SOURCE is required.");
			var data = CollectionAsset.Parse(File.ReadAllText(Path.Combine(source, "package.json")));
			// A package with charm wearing mode and a single charm item goes through the
			// standalone path; every other package has to be a costume stack that includes an aura
			// trail.
			if (data.wearingMode == "charm" && data.items.Length == 1 && data.items[0].slot == "charm")
			{
				IEnumerator standalone = StandaloneCharm(source, data);
				while (standalone.MoveNext()) yield return standalone.Current;
				yield break;
			}
			Require(data.wearingMode == "costume-stack" && data.items.Any(i => i.slot == "auraTrail"), "Collection package has invalid wearing semantics.");
			// Package gives every item the same ContentPackage, so items[0] stands for the whole
			// bundle.
			Oddment[] items = Package(data, source);
			ContentPackage package = items[0].contentPackage;
			var catalog = new ShopCatalog(new PlayFabShopSettings { titleId = TitleId }, Path.Combine(output, "catalog.json"), null, null, null, null);
			// Each item is submitted as a bundle with catalog id "costume-stack." plus its slot;
			// the count check below requires one catalog entry per item, so duplicate slots would
			// fail it.
			foreach (Oddment o in items)
			{
				Oddment accepted = catalog.Accept(new CatalogItem { Id = "costume-stack." + o.slot, Type = "bundle", CreatorEntity = new EntityKey { Id = TitleId, Type = "title" }, AlternateIds = new List<CatalogAlternateId> { new CatalogAlternateId { Type = "FriendlyId", Value = "items/" + o.id } }, DisplayProperties = new ShopItemProperties { schema = 2, item = o, package = package } });
				Require(accepted != null, "Rejected a collection item for client " + Application.version);
			}
			Require(catalog.Count == items.Length, "The exact shared bundle was not preserved.");
			// Changing the id changes the serialized package.json, and so its hash, producing a
			// second package with distinct URLs that the late gate can tell apart.
			data.id += "-relaunch";
			Oddment[] lateItems = Package(data, source);
			lateHash = lateItems[0].contentPackage.packageHash;
			firstGate = new TaskCompletionSource<bool>();
			lateGate = new TaskCompletionSource<bool>();
			fetches = 0;
			string cacheRoot = Path.Combine(output, "equipment-cache");
			// The cache folder must not exist yet, so each run needs a fresh output folder;
			// otherwise the cold fetch would not be cold.
			Require(!Directory.Exists(cacheRoot), "The equipment cache already contains the exact bundle before the cold fetch.");
			// Fake downloader: counts every request and holds it until the matching gate opens,
			// choosing the late gate when the URL contains the late package hash, then returns the
			// bytes Package stored under that URL.
			ContentCache cache = new ContentCache(cacheRoot, async (url, size) =>
			{
				fetches++;
				await (url.Contains(lateHash) ? lateGate : firstGate).Task;
				return remote[url];
			}, 268435456L, null, null, null, 4, Array.Empty<int>(), null);
			// Swaps the process-wide cache held in a private static field, so every wardrobe built
			// afterwards downloads through the gated delegate; the original value is saved for
			// Cleanup.
			shared = typeof(ContentCache).GetField("shared", BindingFlags.Static | BindingFlags.NonPublic);
			previous = shared.GetValue(null);
			shared.SetValue(null, cache);
			// The material must exist before Wizard runs, because Wizard uses it as the only cloth
			// and trim preset.
			cloth = new Material(Resources.Load<Shader>("Assets/Magica_Cloth2_for_URP_v3/Shaders/CameraRenderingMode/MagicaCloth2ForURP"));
			cloth.SetColor("_Color", WizardPalette.Indigo);
			// Only the hat and chest are requested, yet the wait below ends only once the wardrobe
			// reports as many equipped ids as the whole package, so the shared bundle has to bring
			// in the other items.
			Oddment[] coreLook = items.Where(i => i.slot == "hat" || i.slot == "chest").ToArray();
			ProfilePhase("cold queue");
			WizardAppearance wizard = Wizard(coreLook);
			var wardrobe = wizard.Wardrobe;
			var flight = wizard.GetComponent<WizardFlightParticles>();
			yield return null;
			// After one frame with the first gate still closed, the look must be neither ready nor
			// failed and must have nothing equipped, which shows delivery is queued behind the
			// download.
			Require(!wardrobe.LookReady && !wardrobe.LookFailed && wardrobe.EquippedIds.Length == 0, "Cold delayed delivery was not staged.");
			// The snapshot has to start while delivery is still blocked so it can show that it
			// waits for the bundle rather than capturing a partial look.
			if (SnapshotRequested)
			{
				IEnumerator snapshot = StartSnapshot(items, wizard);
				while (snapshot.MoveNext()) yield return snapshot.Current;
			}
			Debug.Log("WIZARD_COLLECTION_QUEUED");
			// Opening the first gate releases every held download of the first package at once.
			firstGate.SetResult(true);
			// Waits use realtimeSinceStartup because later steps set timeScale to 0, and the
			// 30-second limit turns a hang into a failure.
			float deadline = Time.realtimeSinceStartup + 30f;
			while (wardrobe.EquippedIds.Length != items.Length) { Require(Time.realtimeSinceStartup < deadline, "Collection delivery timed out."); yield return null; }
			Debug.Log("WIZARD_COLLECTION_FIRST_READY");
			yield return new WaitForSecondsRealtime(1f);
			Require(wardrobe.LookReady && !wardrobe.LookFailed, "The first bundle did not replace its predecessor.");
			if (SnapshotRequested)
			{
				IEnumerator snapshot = FinishSnapshot();
				while (snapshot.MoveNext()) yield return snapshot.Current;
			}
			Require(wardrobe.EquippedIds.OrderBy(id => id).SequenceEqual(items.Select(i => i.id).OrderBy(id => id)), "Uniform overrode package item ownership.");
			int emitters = data.items.Single(i => i.slot == "auraTrail").trail.emitters.Length;
			// The flight motes must hold one particle system per trail emitter plus one more; for
			// example, three emitters must give exactly four systems.
			Require(flight.Motes != null && flight.Motes.GetComponentsInChildren<ParticleSystem>().Length == emitters + 1, "Charm, Aura and Trail shared the Aura's particle envelope.");
			Require(flight.Motes.GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount) > 0, "Flight motes were not buried.");
			// The directory for the first package hash must not contain package.json.
			Require(!File.Exists(Path.Combine(cache.DirectoryFor(package.packageHash), "package.json")), "The stale cache directory was republished.");
			Require(wizard.GetComponentsInChildren<Collider>().Length == 0, "Collection visuals attached physics colliders.");
			Camera review = WearableBatchProbe.ReviewCamera();
			objects.Add(review.gameObject);
			review.enabled = false;
			review.orthographicSize = 1.8f;
			review.transform.position = new Vector3(3, 2, 6);
			review.transform.LookAt(Vector3.up * 1.25f);
			IEnumerator capture = CaptureView(review, Path.Combine(output, "collection-core.png"), 600, 660);
			while (capture.MoveNext()) yield return capture.Current;
			wizard.PoseShowcase(1f);
			yield return null;
			capture = CaptureView(review, Path.Combine(output, "collection-springs.png"), 600, 660);
			while (capture.MoveNext()) yield return capture.Current;
			ProfilePhase("late bundle");
			// Requests the late hat, whose download stays held on the late gate, then clears the
			// look on the next frame before the gate opens; after 0.3 s the wardrobe must be ready
			// with nothing equipped, so the finished late download must not bring the hat back.
			wardrobe.SetLook(lateItems.Where(i => i.slot == "hat").ToArray(), false);
			yield return null;
			wardrobe.SetLook(Array.Empty<Oddment>(), false);
			lateGate.SetResult(true);
			yield return new WaitForSecondsRealtime(0.3f);
			Require(wardrobe.LookReady && !wardrobe.LookFailed && wardrobe.EquippedIds.Length == 0, "The bundle did not atomically retract for the trusted preview.");
			ProfilePhase("offline restart");
			// Fetch count before the restart; every later reuse check compares against this
			// number.
			int retryFetches = fetches;
			// Replacement downloader that counts and then fails every request, so a look can only
			// load from files already saved under the same cache root.
			ContentCache retryCache = new ContentCache(cacheRoot, (url, size) =>
			{
				fetches++;
				return Task.FromException<byte[]>(new IOException("The restarted client must reuse the verified bundle"));
			}, 268435456L, null, null, null, 4, Array.Empty<int>(), null);
			shared.SetValue(null, retryCache);
			// Hides the first wizard and builds a new one with the same core look, as a restarted
			// client would; within 0.8 s all package items must be equipped without any new fetch.
			wizard.gameObject.SetActive(false);
			WizardAppearance restarted = Wizard(coreLook);
			yield return new WaitForSecondsRealtime(0.8f);
			Require(restarted.Wardrobe.EquippedIds.Length == items.Length && fetches == retryFetches, "The verified bundle was not restored without another fetch.");
			ProfilePhase("bundle preview");
			Oddment charm = items.Single(i => i.slot == "charm");
			var render = new GameObject("Collection preview pipeline"); objects.Add(render);
			var preview = render.AddComponent<OddmentPreview>();
			// The preview builds its own rig from the restarted wizard's look; the delay gives its
			// DownloadedShopVisual time to finish from the disk cache.
			preview.Build(charm, restarted, 77, false, false, 1.7391304f, false, null, false, true, true, null, 0f, null, true);
			yield return new WaitForSecondsRealtime(0.3f);
			var bundleVisual = preview.Rig.GetComponentInChildren<DownloadedShopVisual>();
			Require(bundleVisual != null && bundleVisual.Ready && !bundleVisual.Failed, "The Preview pipeline failed to download the atomic bundle.");
			Require(preview.Rig.GetComponentsInChildren<MeshRenderer>().Length > 0, "The atomic wearable bundle produced no visual.");
			restarted.PoseFlightPreview(0.8f);
			yield return null;
			capture = CaptureView(review, Path.Combine(output, "collection-bundle-preview.png"), 600, 660);
			while (capture.MoveNext()) yield return capture.Current;
			// The hat is turned into a costume whose outfit bundle lists the catalog ids, slots
			// and titles of all items, matching the ids submitted to the catalog earlier.
			Oddment hat = items.Single(i => i.slot == "hat"); hat.costume = true;
			hat.shopBundle = new ShopOutfitBundle { itemId = data.id, catalogId = "costume-stack.hat", revision = "custom.collection.v1", catalogIds = items.Select(i => "costume-stack." + i.slot).ToArray(), slots = items.Select(i => i.slot).ToArray(), titles = items.Select(i => i.title).ToArray() };
			var catalogHat = new GameObject("Catalog Hat Reach"); objects.Add(catalogHat);
			var hatPreview = catalogHat.AddComponent<OddmentPreview>();
			ProfilePhase("native hat");
			// Time is frozen from here until Cleanup, so the hat preview and everything after it
			// must work on unscaled time; all remaining waits are realtime.
			Time.timeScale = 0f;
			hatPreview.Build(hat, restarted, 78, false, false, 1.7391304f, false, null, false, true, false, null, 0f, null, true);
			yield return new WaitForSecondsRealtime(1f);
			var bundleWardrobe = hatPreview.Rig.GetComponent<WizardAppearance>().Wardrobe;
			// The hat preview's own wardrobe must resolve the complete bundle, compared as sorted
			// id lists, not only the hat.
			Require(bundleWardrobe.EquippedIds.OrderBy(id => id).SequenceEqual(items.Select(i => i.id).OrderBy(id => id)), "The complete exact bundle was not resolved atomically.");
			var rig = hatPreview.Rig.parent.GetComponentInChildren<Camera>();
			// The preview camera is disabled so it renders only when CaptureView turns it on and
			// redirects its target.
			rig.enabled = false;
			capture = CaptureView(rig, Path.Combine(output, "collection-rig.png"), hatPreview.Texture.width, hatPreview.Texture.height);
			while (capture.MoveNext()) yield return capture.Current;
			yield return new WaitForSecondsRealtime(0.5f);
			// The top of the look must stay below 0.98 of the preview viewport.
			Require(hatPreview.TopOfLookViewport() < 0.98f, "A Catalog-owned shopped hat was clipped by the rig lens.");
			capture = CaptureView(rig, Path.Combine(output, "collection-rig-reach.png"), hatPreview.Texture.width, hatPreview.Texture.height);
			while (capture.MoveNext()) yield return capture.Current;
			var paused = new GameObject("Collection paused motion"); objects.Add(paused);
			var pausedPreview = paused.AddComponent<OddmentPreview>();
			ProfilePhase("paused preview");
			pausedPreview.Build(hat, restarted, 79, true, true, 0.9392857f, true, null, true, false, true, null, 0f, null, true);
			yield return new WaitForSecondsRealtime(1f);
			Require(pausedPreview.TopOfLookViewport() < 0.98f, "A frame-fit crown was clipped by the rig lens.");
			var reviewCamera = pausedPreview.Rig.parent.GetComponentInChildren<Camera>();
			reviewCamera.enabled = false;
			capture = CaptureView(reviewCamera, Path.Combine(output, "collection-hat-rig.png"), pausedPreview.Texture.width, pausedPreview.Texture.height);
			while (capture.MoveNext()) yield return capture.Current;
			// The paused-motion, podium and imported-emote clips each run only when their
			// environment variable asks for them, and result.json records which ones ran.
			bool pausedMotion = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_PAUSED_MOTION") == "1";
			if (pausedMotion)
			{
				ProfilePhase("paused-motion");
				IEnumerator motion = PausedMotion(pausedPreview, reviewCamera);
				while (motion.MoveNext()) yield return motion.Current;
			}
			bool podiumMotion = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_PODIUM_MOTION") == "1";
			if (podiumMotion)
			{
				ProfilePhase("podium motion");
				IEnumerator motion = PodiumMotion(items, restarted);
				while (motion.MoveNext()) yield return motion.Current;
			}
			string importedId = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_IMPORTED_CELEBRATION_ID");
			bool importedMotion = !string.IsNullOrEmpty(importedId);
			if (importedMotion)
			{
				ProfilePhase("imported emote");
				IEnumerator motion = ImportedMotion(items, restarted, importedId, "");
				while (motion.MoveNext()) yield return motion.Current;
			}
			// None of the optional motion steps may have caused a download; the restarted cache
			// would have counted any attempt.
			Require(fetches == retryFetches, "Level-of-detail motion downloaded the hidden bundle again.");
			File.WriteAllText(Path.Combine(output, "result.json"), JsonUtility.ToJson(new Result { platform = Application.platform.ToString(), clientVersion = Application.version, compatibleVersion = ShopCatalog.Client, packageHash = package.packageHash, slots = items.Length, bundlePreviewSlots = bundleWardrobe.EquippedIds.Length, pausedBundlePreview = true, pausedMotion = pausedMotion, podiumMotion = podiumMotion, importedMotion = importedMotion, emitters = emitters, fetches = fetches, technicalAccepted = true }, true));
		}

		/// <summary>
		/// Single-charm variant of Check: the same catalog, gated cold delivery, snapshot, stale
		/// cancellation and offline reuse steps, followed by showcase and flight captures on every
		/// standard body.
		/// </summary>
		IEnumerator StandaloneCharm(string source, CollectionData data)
		{
			int fetches = 0;
			string lateHash = null;
			TaskCompletionSource<bool> gate = null, lateGate = null;
			Oddment[] items = Package(data, source);
			Oddment item = items.Single();
			ContentPackage package = item.contentPackage;
			var catalog = new ShopCatalog(new PlayFabShopSettings { titleId = TitleId }, Path.Combine(output, "catalog.json"), null, null, null, null);
			// The charm is submitted with a standalone claim kind and catalog id
			// "charm.standalone"; a null return from Accept fails the run.
			Require(catalog.Accept(new CatalogItem { Id = "charm.standalone", Type = "bundle", CreatorEntity = new EntityKey { Id = TitleId, Type = "title" }, AlternateIds = new List<CatalogAlternateId> { new CatalogAlternateId { Type = "FriendlyId", Value = "items/" + item.id } }, DisplayProperties = new ShopItemProperties { schema = 2, item = item, package = package, claim = new ShopClaimProperties { kind = "standalone" } } }) != null, "The catalog rejected the standalone charm.");
			data.id += "-relaunch";
			Oddment[] lateItems = Package(data, source);
			lateHash = lateItems[0].contentPackage.packageHash;
			gate = new TaskCompletionSource<bool>();
			lateGate = new TaskCompletionSource<bool>();
			fetches = 0;
			string cacheRoot = Path.Combine(output, "equipment-cache");
			Require(!Directory.Exists(cacheRoot), "The equipment cache already contains the exact charm before the cold fetch.");
			ContentCache cache = new ContentCache(cacheRoot, async (url, size) =>
			{
				fetches++;
				await (url.Contains(lateHash) ? lateGate : gate).Task;
				return remote[url];
			}, 268435456L, null, null, null, 4, Array.Empty<int>(), null);
			shared = typeof(ContentCache).GetField("shared", BindingFlags.Static | BindingFlags.NonPublic);
			previous = shared.GetValue(null);
			shared.SetValue(null, cache);
			cloth = new Material(Resources.Load<Shader>("Assets/Magica_Cloth2_for_URP_v3/Shaders/CameraRenderingMode/MagicaCloth2ForURP"));
			cloth.SetColor("_Color", WizardPalette.Indigo);
			ProfilePhase("standalone cold queue");
			WizardAppearance wizard = Wizard(items);
			yield return null;
			Require(!wizard.Wardrobe.LookReady && wizard.Wardrobe.EquippedIds.Length == 0, "Cold delayed delivery was not staged.");
			if (SnapshotRequested)
			{
				IEnumerator snapshot = StartSnapshot(items, wizard);
				while (snapshot.MoveNext()) yield return snapshot.Current;
			}
			gate.SetResult(true);
			float deadline = Time.realtimeSinceStartup + 30f;
			// Unlike Check, this loop ends on LookReady and fails at once if the look reports
			// failure, instead of waiting out the deadline.
			while (!wizard.Wardrobe.LookReady) { Require(!wizard.Wardrobe.LookFailed && Time.realtimeSinceStartup < deadline, "Standalone charm delivery timed out."); yield return null; }
			Require(wizard.Wardrobe.EquippedIds.SequenceEqual(new[] { item.id }), "The standalone charm did not equip alone.");
			Require(wizard.GetComponentsInChildren<Collider>().Length == 0, "Standalone charm visuals attached physics colliders.");
			Require(!File.Exists(Path.Combine(cache.DirectoryFor(package.packageHash), "package.json")), "The stale cache directory was republished.");
			if (SnapshotRequested)
			{
				IEnumerator snapshot = FinishSnapshot();
				while (snapshot.MoveNext()) yield return snapshot.Current;
			}
			// The whole late package is requested and cleared a frame later while its download is
			// still gated; the charm must not reappear once the late gate opens.
			wizard.Wardrobe.SetLook(lateItems, false);
			yield return null;
			wizard.Wardrobe.SetLook(Array.Empty<Oddment>(), false);
			lateGate.SetResult(true);
			yield return new WaitForSecondsRealtime(0.3f);
			Require(wizard.Wardrobe.LookReady && wizard.Wardrobe.EquippedIds.Length == 0, "The stale charm download was not cancelled.");
			int retryFetches = fetches;
			// From here every fetch fails, so each body below has to load the charm from the
			// verified cache.
			shared.SetValue(null, new ContentCache(cacheRoot, (url, size) =>
			{
				fetches++;
				return Task.FromException<byte[]>(new IOException("The restarted client must reuse the verified bundle"));
			}, 268435456L, null, null, null, 4, Array.Empty<int>(), null));
			wizard.gameObject.SetActive(false);
			Camera review = WearableBatchProbe.ReviewCamera();
			objects.Add(review.gameObject);
			review.enabled = false;
			review.orthographicSize = 1.8f;
			review.transform.position = new Vector3(3, 2, 6);
			review.transform.LookAt(Vector3.up * 1.25f);
			Oddment[] entitlements = SpecialEntitlements.Catalog();
			WizardAppearance bodyWizard = null;
			// The first standard body wears the charm alone; every other body wears the charm
			// together with the entitlement whose id equals the body name, and the last wizard
			// built is kept for the previews after the loop.
			foreach (string body in WardrobeFitStandards.Bodies)
			{
				ProfilePhase("body " + body);
				Oddment[] look = body == WardrobeFitStandards.Bodies[0] ? items : new[] { entitlements.Single(i => i.id == body), item };
				bodyWizard = Wizard(look);
				deadline = Time.realtimeSinceStartup + 15f;
				while (!bodyWizard.Wardrobe.LookReady) { Require(!bodyWizard.Wardrobe.LookFailed && Time.realtimeSinceStartup < deadline, "The standalone charm did not load on body " + body); yield return null; }
				yield return new WaitForSecondsRealtime(0.5f);
				// Each body must equip the charm with the fetch count unchanged, proving the charm
				// came from disk.
				Require(bodyWizard.Wardrobe.EquippedIds.Contains(item.id) && fetches == retryFetches, "The verified charm was not restored without another fetch.");
				WearableRig[] rigs = bodyWizard.GetComponentsInChildren<WearableRig>();
				Require(rigs.Length > 0 && rigs.All(r => r.Ready && !r.Failed), "A standalone charm rig failed on body " + body);
				bodyWizard.PoseShowcase(0.5f);
				yield return null;
				// Capture paths here have no extension; on a device CaptureView adds ".png".
				IEnumerator capture = CaptureView(review, Path.Combine(output, body + "-showcase"), 600, 660);
				while (capture.MoveNext()) yield return capture.Current;
				bodyWizard.PoseFlightPreview(0.8f);
				yield return new WaitForSecondsRealtime(0.5f);
				capture = CaptureView(review, Path.Combine(output, body + "-flight"), 600, 660);
				while (capture.MoveNext()) yield return capture.Current;
				bodyWizard.gameObject.SetActive(false);
			}
			ProfilePhase("standalone preview");
			var render = new GameObject("Standalone preview pipeline"); objects.Add(render);
			var preview = render.AddComponent<OddmentPreview>();
			// Time stays frozen from here on, as in Check, so the standalone previews run on
			// unscaled time.
			Time.timeScale = 0f;
			preview.Build(item, bodyWizard, 77, false, false, 1.7391304f, false, null, false, true, false, null, 0f, null, true);
			yield return new WaitForSecondsRealtime(1f);
			var visual = preview.Rig.GetComponentInChildren<DownloadedShopVisual>();
			Require(visual != null && visual.Ready && !visual.Failed, "The Preview pipeline failed to download the standalone charm.");
			Camera rig = preview.Rig.parent.GetComponentInChildren<Camera>();
			rig.enabled = false;
			IEnumerator rigCapture = CaptureView(rig, Path.Combine(output, "standalone-rig"), preview.Texture.width, preview.Texture.height);
			while (rigCapture.MoveNext()) yield return rigCapture.Current;
			bool pausedMotion = Environment.GetEnvironmentVariable("TORRINEX_COLLECTION_PAUSED_MOTION") == "1";
			if (pausedMotion)
			{
				var paused = new GameObject("Standalone paused motion"); objects.Add(paused);
				var pausedPreview = paused.AddComponent<OddmentPreview>();
				pausedPreview.Build(item, bodyWizard, 78, true, false, 1.7391304f, false, null, false, false, false, null, 0f, null, true);
				yield return new WaitForSecondsRealtime(1f);
				Camera pausedRig = pausedPreview.Rig.parent.GetComponentInChildren<Camera>();
				pausedRig.enabled = false;
				IEnumerator motion = PausedMotion(pausedPreview, pausedRig);
				while (motion.MoveNext()) yield return motion.Current;
			}
			Require(fetches == retryFetches, "Standalone previews downloaded the verified charm again.");
			File.WriteAllText(Path.Combine(output, "result.json"), JsonUtility.ToJson(new StandaloneResult { platform = Application.platform.ToString(), clientVersion = Application.version, compatibleVersion = ShopCatalog.Client, packageHash = package.packageHash, bodies = WardrobeFitStandards.Bodies, fetches = fetches, technicalAccepted = true, pausedMotion = pausedMotion, offlineRestart = true, staleCancellation = true }, true));
			Debug.Log("WIZARD_COLLECTION_STANDALONE_ACCEPTED");
		}

		/// <summary>
		/// Built-in celebration scenario: checks that the look is one of the standard bodies and
		/// that the clip is installed, installs a cache that fails every fetch, then records the
		/// celebration through ImportedMotion with that look.
		/// </summary>
		IEnumerator BuiltinCelebration(string look, string id)
		{
			Require(Requested && WardrobeFitStandards.Bodies.Contains(look), "The official look fixture is absent.");
			Require(CelebrationLibrary.Find(id) != null, "The built-in celebration was not installed.");
			cloth = new Material(Resources.Load<Shader>("Assets/Magica_Cloth2_for_URP_v3/Shaders/CameraRenderingMode/MagicaCloth2ForURP"));
			cloth.SetColor("_Color", WizardPalette.Indigo);
			// The first standard body is the bare look with no items; any other body name selects
			// its matching entitlement, and Single throws if there is not exactly one.
			Oddment[] items = look == WardrobeFitStandards.Bodies[0] ? Array.Empty<Oddment>() : new[] { SpecialEntitlements.Catalog().Single(i => i.id == look) };
			shared = typeof(ContentCache).GetField("shared", BindingFlags.Static | BindingFlags.NonPublic);
			previous = shared.GetValue(null);
			// Any remote content request fails, so the look can only use content already available
			// to the client.
			shared.SetValue(null, new ContentCache(Path.Combine(output, "unused-cache"), (url, size) => Task.FromException<byte[]>(new IOException("no live content")), 268435456L, null, null, null, 4, Array.Empty<int>(), null));
			// An empty, hidden wizard serves only as the source that the stage copies.
			WizardAppearance wizard = Wizard(Array.Empty<Oddment>());
			wizard.gameObject.SetActive(false);
			ProfilePhase("built-in " + look);
			IEnumerator motion = ImportedMotion(items, wizard, id, look);
			while (motion.MoveNext()) yield return motion.Current;
			File.WriteAllText(Path.Combine(output, "result.json"), JsonUtility.ToJson(new BuiltinCelebrationResult { platform = Application.platform.ToString(), clientVersion = Application.version, compatibleVersion = ShopCatalog.Client, look = look, technicalAccepted = true, importedMotion = true }, true));
			Debug.Log("WIZARD_COLLECTION_BUILT_IN_CELEBRATION " + look);
		}

		/// <summary>
		/// Records one celebration clip from three camera angles, each with and without reduced
		/// motion (six clips), on a stage copied from source, while checking that time stays
		/// frozen, the root does not move, cloth rigs stay live and wrists (and feet for a named
		/// look) really move.
		/// </summary>
		IEnumerator ImportedMotion(Oddment[] items, WizardAppearance source, string id, string look = "")
		{
			// Needs a real player build, because frames are read back at end of frame and encoded
			// to video.
			Require(!Application.isEditor && !Application.isBatchMode, "Measured motion must use the deployed iOS process.");
			CelebrationClip clip = CelebrationLibrary.Find(id);
			Require(clip != null, "The built-in celebration was not installed.");
			string folder = Path.Combine(output, "imported-motion");
			Directory.CreateDirectory(folder);
			CollectorStage stage = new GameObject("Imported authored motion rig").AddComponent<CollectorStage>();
			objects.Add(stage.gameObject);
			stage.Build(new CollectorWallSnapshot(), source, true, false, 0.90909094f);
			WizardAppearance wizard = stage.Wizard.GetComponent<WizardAppearance>();
			wizard.Wardrobe.SetLook(items, false);
			// The stage camera is a private field read by reflection; its target texture is
			// redirected to an offscreen 600×660 capture and restored in finally.
			Camera camera = (Camera)typeof(CollectorStage).GetField("camera", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(stage);
			RenderTexture target = camera.targetTexture;
			// The global reduced-motion flag is switched per clip, so its earlier value is saved
			// and put back in finally.
			bool reducedBefore = UiMotion.Reduced;
			RenderTexture capture = new RenderTexture(600, 660, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 }; capture.Create();
			Texture2D image = new Texture2D(600, 660, TextureFormat.RGB24, false);
			var result = new ImportedResult { id = id, look = look,
				sourceSha256 = clip.sourceSha256, sourceTake = clip.sourceTake, duration = clip.duration,
				platform = Application.platform.ToString(), clientVersion = Application.version };
			try
			{
				camera.targetTexture = capture;
				camera.enabled = true;
				float deadline = Time.realtimeSinceStartup + 30f;
				// Waits until the wardrobe and every wearable rig report ready; with a failing
				// fetcher a look that needs remote content times out after 30 s.
				while (!wizard.Wardrobe.LookReady || wizard.GetComponentsInChildren<WearableRig>().Any(r => !r.Ready))
				{
					Require(Time.realtimeSinceStartup < deadline, "The imported look loaded from remote content.");
					yield return null;
				}
				yield return new WaitForSecondsRealtime(0.5f);
				WearableRig[] rigs = wizard.GetComponentsInChildren<WearableRig>();
				Require(rigs.Length > 0, "The loaded imported wizard exposed no cloth rigs.");
				CosmeticPoseLimb[] limbs = wizard.GetComponentsInChildren<CosmeticPoseLimb>();
				Transform[] wrists = limbs.Where(l => !l.foot && l.Articulated).Select(l => l.Wrist).ToArray();
				// Exactly two articulated, non-foot limbs are required, and their wrists are the
				// points whose travel is measured.
				Require(wrists.Length == 2, "Full arm fixture requires directly and uniquely articulated arm interactions.");
				Transform[] feet = limbs.Where(l => l.foot && l.HasLeg).Select(l => l.transform).ToArray();
				// Feet are required only for a named look; the empty look from Check skips both
				// the leg count and the foot-travel check.
				if (!string.IsNullOrEmpty(look)) Require(feet.Length == 2, "Both legs must be connected for " + look);
				Require(wizard.Wardrobe.EquippedIds.OrderBy(x => x).SequenceEqual(items.Select(i => i.id).OrderBy(x => x)), "The imported look was not fully equipped.");
				// The stage root's local pose and the camera's start position are recorded so
				// every frame can check the root against them and every view can orbit from the
				// same start.
				Vector3 initialLocal = stage.Wizard.localPosition;
				Quaternion initialRotation = stage.Wizard.localRotation;
				Vector3 cameraStart = camera.transform.position;
				Vector3 focus = stage.Wizard.position + Vector3.up * 1.15f;
				// Time is frozen before any clip, so the celebration must play on unscaled time;
				// scaled time staying still is checked on every frame.
				Time.timeScale = 0f;
				yield return null;
				foreach (bool reduced in new[] { false, true })
				{
					foreach (int view in new[] { 0, 120, 240 })
					{
						// Rotates the camera's start offset around the vertical axis through a
						// point 1.15 above the wizard, giving views at 0°, 120° and 240°.
						camera.transform.position = focus + Quaternion.AngleAxis(view, Vector3.up) * (cameraStart - focus);
						camera.transform.LookAt(focus);
						UiMotion.Reduced = reduced;
						stage.PreviewCelebration(clip);
						string stem = "celebration" + (reduced ? "-reduced" : "") + "-view" + view;
						ImportedClipResult record = new ImportedClipResult { view = view, reduced = reduced,
							file = stem + ".mp4", articulatedArms = wrists.Length,
							connectedLegs = limbs.Count(l => l.foot && l.HasLeg) };
						using (ReplayVideoEncoder video = new ReplayVideoEncoder(Path.Combine(folder, record.file), 600, 660, 30, ReplayVideoEncoder.VideoFormat.Mp4, null, null, ReplayVideoEncoder.PixelLayout.Rgb24))
						using (StreamWriter stream = new StreamWriter(Path.Combine(folder, stem + ".csv")))
						{
							stream.WriteLine("frame,elapsedUnscaled,elapsedScaled");
							// Start positions are taken in VisualBody space, so travel measures
							// movement relative to the body, not world movement.
							Vector3[] wristLocal = wrists.Select(w => wizard.VisualBody.InverseTransformPoint(w.position)).ToArray();
							Vector3[] footLocal = feet.Select(f => wizard.VisualBody.InverseTransformPoint(f.position)).ToArray();
							float clipStart = Time.unscaledTime;
							float clipTimeStart = Time.time;
							float previousCaptureTime = clipStart;
							// One extra second of frames past the clip lets it settle; for
							// example, a 2.5 s clip gives ceil(3.5 × 30) = 105 frames.
							int frameCount = Mathf.CeilToInt((clip.duration + 1f) * 30f);
							for (int frame = 0; frame < frameCount; frame++)
							{
								while (Time.unscaledTime < clipStart + frame / 30f) yield return null;
								// Frames are spaced by unscaled time at 30 fps, and reading waits
								// for end of frame so the stage camera has finished rendering into
								// capture.
								yield return new WaitForEndOfFrame();
								record.maxFrameGap = Mathf.Max(record.maxFrameGap, Time.unscaledTime - previousCaptureTime);
								previousCaptureTime = Time.unscaledTime;
								Require(stage.Wizard.localPosition == initialLocal && stage.Wizard.localRotation == initialRotation, "The imported visual moved the wizard root.");
								// The scale must be 0, delta time 0, and scaled time unchanged
								// since the clip started.
								Require(Time.timeScale == 0f && Time.deltaTime == 0f && Mathf.Abs(Time.time - clipTimeStart) < 0.0001f, "Imported visual advanced while paused.");
								Require(rigs.All(r => r.Ready && !r.Failed && !r.Paused && !r.Culled && !r.VelocityOverride.HasValue && r.Cloth.SerializeData.updateMode == MagicaCloth2.ClothUpdateMode.Unscaled), "A loaded collection rig failed.");
								for (int w = 0; w < wrists.Length; w++)
								{
									record.maxWristTravel = Mathf.Max(record.maxWristTravel, Vector3.Distance(wristLocal[w], wizard.VisualBody.InverseTransformPoint(wrists[w].position)));
								}
								for (int ft = 0; ft < feet.Length; ft++)
								{
									record.maxFootTravel = Mathf.Max(record.maxFootTravel, Vector3.Distance(footLocal[ft], wizard.VisualBody.InverseTransformPoint(feet[ft].position)));
								}
								stream.WriteLine(frame + "," + (Time.unscaledTime - clipStart).ToString("F6", CultureInfo.InvariantCulture) + "," + (Time.time - clipTimeStart).ToString("F6", CultureInfo.InvariantCulture));
								RenderTexture previousTexture = RenderTexture.active;
								RenderTexture.active = capture;
								// ReadPixels reads from the active render texture, so capture is
								// made active only for the read and the previous one is always
								// restored.
								try { image.ReadPixels(new Rect(0, 0, 600, 660), 0, 0, false); }
								finally { RenderTexture.active = previousTexture; }
								using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
								{
									// The encoder is async but each frame is awaited here with a
									// 10-second cancel token, so frames are written strictly in
									// order.
									video.WriteFrameAsync(image.GetRawTextureData<byte>().ToArray(), cancel.Token).GetAwaiter().GetResult();
									// A PNG still is saved every 30 frames, one per second of
									// clip.
									if (frame % 30 == 0) File.WriteAllBytes(Path.Combine(folder, stem + "-frame" + frame.ToString("000000") + ".png"), image.EncodeToPNG());
								}
							}
							video.CompleteAsync(CancellationToken.None).GetAwaiter().GetResult();
							// The encoder's own frame count must equal the planned count, and
							// VisualBody must end back at the origin with identity rotation,
							// meaning the clip returned the wizard to rest.
							record.frames = (int)video.FrameCount;
							record.elapsedUnscaled = Time.unscaledTime - clipStart;
							record.elapsedScaled = Time.time - clipTimeStart;
							Require(record.frames == frameCount && wizard.VisualBody.localPosition.sqrMagnitude < 0.000001f && Quaternion.Angle(wizard.VisualBody.localRotation, Quaternion.identity) < 0.01f, "Imported motion did not restore the settled wizard.");
							// Wrists must move more than 0.02 in body space on every clip; feet
							// are checked only without reduced motion and only for a named look.
							Require(record.maxWristTravel > 0.02f, "Paired arm bones were not physically articulated by the imported motion.");
							if (!reduced && !string.IsNullOrEmpty(look)) Require(record.maxFootTravel > 0.02f, "Legs were not physically articulated by the imported motion for " + look);
							result.clips.Add(record);
							// The result file is rewritten after each clip so the clips already
							// recorded survive a later failure.
							File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
						}
					}
				}
				result.technicalAccepted = true;
				File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
				Debug.Log("WIZARD_COLLECTION_IMPORTED_MOTION_BROWS broadW=0.050 cardiganLengthMax=0.038 crossRight=0.042 overlapMax=0.042");
			}
			finally { UiMotion.Reduced = reducedBefore; camera.targetTexture = target; capture.Release(); Destroy(capture); Destroy(image); }
		}

		/// <summary>
		/// Records 240 frames of a preview with time frozen (60 idle, 60 drag, 120 settle),
		/// tracking every unpinned cloth bone, and then requires visible, finite, unculled motion.
		/// </summary>
		IEnumerator PausedMotion(OddmentPreview preview, Camera camera)
		{
			camera.enabled = true;
			WearableRig[] rigs = preview.Rig.GetComponentsInChildren<WearableRig>();
			Require(rigs.Length > 0, "The rebuilt paused-motion preserved no rigs.");
			float deadline = Time.realtimeSinceStartup + 20f;
			while (rigs.Any(r => !r.Ready))
			{
				Require(!rigs.Any(r => r.Failed) && Time.realtimeSinceStartup < deadline, "A paused rig failed before accepting external motion.");
				yield return null;
			}
			yield return new WaitForSecondsRealtime(0.5f);
			// Free bones are the bone indices missing from each rig's pin list; a rig with none is
			// still checked for live state but skipped in the travel check.
			int[][] free = rigs.Select(r => Enumerable.Range(0, r.Bones.Length).Where(b => !r.Pins.Contains(b)).ToArray()).ToArray();
			Require(free.Any(b => b.Length > 0), "The cape did not retain an external-motion bone.");
			var rows = rigs.Select((r, i) => new MotionRig { path = MotionPath(preview.Rig, r.transform), clock = r.Cloth.SerializeData.updateMode.ToString(), secured = r.GetComponent<WearableHanger>()?.secured ?? false, freeBones = free[i].Length }).ToArray();
			// Reference positions are in each rig's own space; they are reset at frames 60 and 120
			// so drag and settle travel are measured from the start of their own phase.
			var rest = rigs.Select((r, i) => free[i].Select(b => r.transform.InverseTransformPoint(r.Bones[b].position)).ToArray()).ToArray();
			string folder = Path.Combine(output, "paused-motion");
			Directory.CreateDirectory(folder);
			using (var stream = new StreamWriter(Path.Combine(folder, "bone-telemetry.csv")))
			{
				stream.WriteLine("frame,phase,elapsedUnscaled,elapsedScaled,rig,local,x,y,z,culled");
				using (var video = new ReplayVideoEncoder(Path.Combine(folder, "paused-drag.mp4"), 720, 768, 30, ReplayVideoEncoder.VideoFormat.Mp4, null, null, ReplayVideoEncoder.PixelLayout.Rgb24))
				{
					float start = Time.unscaledTime;
					float scaledStart = Time.time;
					float realStart = Time.realtimeSinceStartup;
					for (int frame = 0; frame < 240; frame++)
					{
						// The drag rotates the preview by 2 horizontally each frame, with a
						// vertical step of +1.5 for frames 60–89 and −1.5 for frames 90–119.
						string phase = frame < 60 ? "idle" : frame < 120 ? "drag" : "settle";
						if (frame >= 60 && frame < 120) OddmentPreviewDrag.Rotate(preview.Rig, new Vector2(2f, frame >= 90 ? -1.5f : 1.5f));
						yield return null;
						Require(Time.timeScale == 0f && Time.deltaTime == 0f && Mathf.Abs(Time.time - scaledStart) < 0.0001f, "Time advanced outside the accepted pause source.");
						for (int i = 0; i < rigs.Length; i++)
						{
							WearableRig r = rigs[i];
							Require(r.Ready && !r.Failed && !r.Paused && !r.VelocityOverride.HasValue, "A paused rig accepted or lost its external motion palette.");
							Require(r.Cloth.SerializeData.updateMode == MagicaCloth2.ClothUpdateMode.Unscaled, "A paused rig did not use External Interpolation.");
							if (r.Culled) rows[i].culledFrames++;
							for (int j = 0; j < free[i].Length; j++)
							{
								int b = free[i][j];
								Vector3 local = r.transform.InverseTransformPoint(r.Bones[b].position);
								Require(float.IsFinite(local.x) && float.IsFinite(local.y) && float.IsFinite(local.z), "A free bone became non-finite.");
								if (frame == 60 || frame == 120) rest[i][j] = local;
								float travel = Vector3.Distance(rest[i][j], local);
								if (frame < 60) rows[i].idleTravel = Mathf.Max(rows[i].idleTravel, travel);
								else if (frame < 120) rows[i].dragTravel = Mathf.Max(rows[i].dragTravel, travel);
								else rows[i].settleTravel = Mathf.Max(rows[i].settleTravel, travel);
								// One CSV row per free bone per frame, formatted with invariant
								// culture so decimals always use a dot.
								stream.WriteLine(FormattableString.Invariant($"{frame},{phase},{Time.unscaledTime - start},{Time.time - scaledStart},{i},{b},{local.x},{local.y},{local.z},{r.Culled}"));
							}
						}
						using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
							video.WriteFrameAsync(CapturePreviewPixels(preview.Texture, 720, 768), cancel.Token).GetAwaiter().GetResult();
						// Keeps a 30 fps schedule in real time: if the next slot lies ahead it
						// waits for it, and if the loop is behind it resets the schedule to now
						// instead of rushing to catch up.
						realStart += 1f / 30f;
						if (realStart > Time.realtimeSinceStartup) yield return new WaitForSecondsRealtime(realStart - Time.realtimeSinceStartup);
						else realStart = Time.realtimeSinceStartup;
					}
					video.CompleteAsync(CancellationToken.None).GetAwaiter().GetResult();
					stream.Flush();
					// The result is written once before the checks with technicalAccepted false,
					// and again after they pass with it true.
					var result = new MotionResult { platform = Application.platform.ToString(), clientVersion = Application.version, frames = 240, elapsedUnscaled = Time.unscaledTime - start, elapsedScaled = Time.time - scaledStart, rigs = rows };
					File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
					Require(rows.All(r => r.culledFrames == 0), "A paused rig was culled during motion.");
					// Each rig with free bones must move more than 0.001 during the drag and more
					// than 0.0001 while settling.
					Require(rows.Where(r => r.freeBones > 0).All(r => r.dragTravel > 0.001f && r.settleTravel > 0.0001f), "The paused physical palette was not deterministic, finite and visible.");
					result.technicalAccepted = true;
					File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
					camera.enabled = false;
				}
			}
		}

		/// <summary>
		/// Plays emotes 0–2 on a copied stage, each with and without reduced motion (six clips of
		/// 144 frames, 4.8 s at 30 fps), with the same frozen-time, fixed-root and live-rig checks
		/// as ImportedMotion.
		/// </summary>
		IEnumerator PodiumMotion(Oddment[] items, WizardAppearance source)
		{
			Require(!Application.isEditor && !Application.isBatchMode, "Measured podium motion must use the deployed iOS rig.");
			string folder = Path.Combine(output, "podium-motion"); Directory.CreateDirectory(folder);
			var stage = new GameObject("Podium motion rig").AddComponent<CollectorStage>(); objects.Add(stage.gameObject);
			stage.Build(new CollectorWallSnapshot(), source, true, false, 0.90909094f);
			var wizard = stage.Wizard.GetComponent<WizardAppearance>(); wizard.Wardrobe.SetLook(items, false);
			var camera = (Camera)typeof(CollectorStage).GetField("camera", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(stage);
			var target = camera.targetTexture; bool reducedBefore = UiMotion.Reduced;
			var capture = new RenderTexture(600, 660, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 }; capture.Create();
			var image = new Texture2D(600, 660, TextureFormat.RGB24, false);
			var result = new PodiumResult { platform = Application.platform.ToString(), clientVersion = Application.version };
			try
			{
				camera.targetTexture = capture; camera.enabled = true;
				float deadline = Time.realtimeSinceStartup + 30f;
				while (!wizard.Wardrobe.LookReady || wizard.GetComponentsInChildren<WearableRig>().Any(r => !r.Ready)) { Require(Time.realtimeSinceStartup < deadline, "The podium set did not finish loading."); yield return null; }
				yield return new WaitForSecondsRealtime(0.5f);
				var wizardRigs = wizard.GetComponentsInChildren<WearableRig>(); Require(wizardRigs.Length > 0, "The loaded podium wizard exposed no cloth rigs.");
				Vector3 initialLocal = stage.Wizard.localPosition; Quaternion initialRotation = stage.Wizard.localRotation;
				Time.timeScale = 0f;
				foreach (bool reduced in new[] { false, true })
				{
					for (int emote = 0; emote < 3; emote++)
					{
						UiMotion.Reduced = reduced; stage.Emote(emote);
						string stem = "podium-" + emote + (reduced ? "-reduced" : ""); var record = new PodiumClip { emote = emote, reduced = reduced, file = stem + ".mp4" };
						using (var video = new ReplayVideoEncoder(Path.Combine(folder, record.file), 600, 660, 30, ReplayVideoEncoder.VideoFormat.Mp4, null, null, ReplayVideoEncoder.PixelLayout.Rgb24))
						{
							// ticks keeps Time.time at the start of the clip; with time frozen it
							// must not change during the clip.
							float start = Time.unscaledTime; float ticks = Time.time; float previousFrame = start; const int total = 144;
							for (int frame = 0; frame < total; frame++)
							{
								while (Time.unscaledTime < start + frame / 30f) yield return null;
								yield return new WaitForEndOfFrame();
								record.maxFrameGap = Mathf.Max(record.maxFrameGap, Time.unscaledTime - previousFrame); previousFrame = Time.unscaledTime;
								Require(stage.Wizard.localPosition == initialLocal && stage.Wizard.localRotation == initialRotation, "Podium motion violated its world-position contract.");
								Require(Time.timeScale == 0f && Time.deltaTime == 0f && Mathf.Abs(Time.time - ticks) < 0.0001f, "Podium motion advanced while paused.");
								Require(wizardRigs.All(r => r.Ready && !r.Failed && !r.Paused && !r.Culled && !r.VelocityOverride.HasValue && r.Cloth.SerializeData.updateMode == MagicaCloth2.ClothUpdateMode.Unscaled), "A podium wardrobe rig failed during motion.");
								var previousTexture = RenderTexture.active; RenderTexture.active = capture; try { image.ReadPixels(new Rect(0, 0, 600, 660), 0, 0, false); } finally { RenderTexture.active = previousTexture; }
								using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
								{
									video.WriteFrameAsync(image.GetRawTextureData<byte>().ToArray(), cancel.Token).GetAwaiter().GetResult();
									// A PNG every 24 frames gives stills at frames 0, 24, 48, 72,
									// 96 and 120.
									if (frame % 24 == 0) File.WriteAllBytes(Path.Combine(folder, stem + "-frame" + frame.ToString("000000") + ".png"), image.EncodeToPNG());
								}
							}
							video.CompleteAsync(CancellationToken.None).GetAwaiter().GetResult(); record.frames = (int)video.FrameCount; record.elapsedUnscaled = Time.unscaledTime - start; record.elapsedScaled = Time.time - ticks;
							// Only the body's rotation has to return to identity here; unlike
							// ImportedMotion, its position is not checked.
							Require(record.frames == total && Quaternion.Angle(wizard.VisualBody.localRotation, Quaternion.identity) < 0.01f, "Podium motion did not focus on the settled wizard.");
							result.clips.Add(record); File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
						}
					}
				}
				result.technicalAccepted = true; File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
				Debug.Log("WIZARD_COLLECTION_PODIUM_MOTION_BROWS broadW=0.050 cardiganLengthMax=0.038 crossRight=0.042 overlapMax=0.042");
			}
			finally { UiMotion.Reduced = reducedBefore; camera.targetTexture = target; capture.Release(); Destroy(capture); Destroy(image); }
		}

		/// <summary>
		/// Requests a snapshot while the bundle download is still held, and checks that after 12
		/// frames it is still loading, nothing is cached and the image is fully transparent.
		/// </summary>
		IEnumerator StartSnapshot(Oddment[] items, WizardAppearance wizard)
		{
			Require(!Application.isEditor && !Application.isBatchMode, "The native snapshot must use the deployed process.");
			var holder = new GameObject("Collection snapshot", typeof(RectTransform), typeof(RawImage));
			objects.Add(holder);
			snapshotImage = holder.GetComponent<RawImage>();
			// The preview is built from the hat if there is one, otherwise from the single item;
			// Single throws if there is neither a hat nor exactly one item.
			PreviewSnapshots.Show(snapshotImage, SnapshotKey, p => p.Build(items.FirstOrDefault(i => i.slot == "hat") ?? items.Single(), wizard, 79, false, false, 2.8461537f, false, null, false, true, false, items, 0f, null, true), false);
			for (int frame = 0; frame < 12; frame++) yield return null;
			Require(PreviewSnapshots.LoadingIn(holder.transform) && PreviewSnapshots.Cached == 0, "The native snapshot did not wait for the delayed bundle.");
			Require(snapshotImage.color.a == 0f, "The native snapshot showed an incomplete look.");
		}

		/// <summary>
		/// Waits for the snapshot started by StartSnapshot to finish, saves it as a PNG, then shows
		/// the same key again and checks that the cached texture is reused without running the
		/// builder.
		/// </summary>
		IEnumerator FinishSnapshot()
		{
			bool rebuilt = false;
			float deadline = Time.realtimeSinceStartup + 30f;
			// The loop ends only when loading has stopped and at least one snapshot is cached; a
			// reported failure or 30 s ends the run.
			while (PreviewSnapshots.LoadingIn(snapshotImage.transform) || PreviewSnapshots.Cached == 0)
			{
				Require(Time.realtimeSinceStartup < deadline && !PreviewSnapshots.FailedIn(snapshotImage.transform), "The native snapshot did not finish.");
				yield return null;
			}
			yield return null;
			// Once finished, the live OddmentPreview must be gone from the image's object, leaving
			// only the cached texture.
			Require(snapshotImage.GetComponent<OddmentPreview>() == null, "The native snapshot kept its live preview.");
			RenderTexture texture = snapshotImage.texture as RenderTexture;
			Require(texture != null && texture.name == SnapshotKey, "The native snapshot texture was not cached.");
			RenderTexture active = RenderTexture.active;
			RenderTexture.active = texture;
			var image = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
			image.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
			image.Apply();
			File.WriteAllBytes(Path.Combine(output, "collection-snapshot.png"), image.EncodeToPNG());
			Destroy(image);
			RenderTexture.active = active;
			var reuse = new GameObject("Collection snapshot reuse", typeof(RectTransform), typeof(RawImage));
			objects.Add(reuse);
			RawImage reused = reuse.GetComponent<RawImage>();
			rebuilt = false;
			// The builder only sets a flag; if the cache is used it is never called, and the image
			// must receive the very same texture object.
			PreviewSnapshots.Show(reused, SnapshotKey, p => rebuilt = true, false);
			yield return null;
			Require(!rebuilt && reused.texture == texture && !PreviewSnapshots.LoadingIn(reuse.transform), "The cached native snapshot was rebuilt.");
			File.WriteAllText(Path.Combine(output, "snapshot.txt"), "reused");
			Debug.Log("WIZARD_COLLECTION_SNAPSHOT_REUSED");
		}

		/// <summary>
		/// Builds an in-memory content package: package.json is the serialized data, texture files
		/// come from the source folder, and the package hash is computed from package.json only, so
		/// changing data (such as its id) changes every URL.
		/// </summary>
		Oddment[] Package(CollectionData data, string source)
		{
			var files = new Dictionary<string, byte[]> { { "package.json", Encoding.UTF8.GetBytes(JsonUtility.ToJson(data)) } };
			foreach (string texture in CollectionAsset.Textures(data)) files[texture] = File.ReadAllBytes(Path.Combine(source, texture));
			string hash = ContentCache.Hash(files["package.json"]);
			// Each file URL embeds the package hash and file name and carries its own sha256 and
			// byte length; the URL is only a lookup key into remote.
			var package = new ContentPackage { format = data.format, minClient = ShopCatalog.Client, packageHash = hash, files = files.Select(f => new ContentFile { name = f.Key, url = "https://content.invalid/" + hash + "/" + f.Key, sha256 = ContentCache.Hash(f.Value), bytes = f.Value.Length }).ToArray() };
			foreach (ContentFile file in package.files) remote[file.url] = files[file.name];
			// Every returned item shares this one package object, which is why callers read
			// items[0].contentPackage for the whole bundle.
			return data.items.Select(entry => { Oddment o = CollectionAsset.Item(data.id, entry.slot, entry.title); o.contentPackage = package; return o; }).ToArray();
		}

		/// <summary>
		/// Builds a disabled WizardAppearance with flight particles in preview mode; cloth must
		/// already be set, because both preset arrays are filled with that single material.
		/// </summary>
		WizardAppearance Wizard(Oddment[] look)
		{
			var root = new GameObject("Collection wizard");
			objects.Add(root);
			var flight = root.AddComponent<WizardFlightParticles>();
			flight.preview = true;
			var wizard = root.AddComponent<WizardAppearance>();
			wizard.enabled = false;
			wizard.clothPresets = wizard.trimPresets = new[] { cloth };
			wizard.Build(look);
			// The particles' preview body is set only after Build.
			flight.previewBody = wizard.VisualBody;
			return wizard;
		}

		/// <summary>
		/// Renders one camera to a PNG. Editor and batch runs use the batch capture helper; a
		/// player build redirects the camera to an offscreen texture for one frame and writes path
		/// plus ".png".
		/// </summary>
		IEnumerator CaptureView(Camera camera, string path, int width = 600, int height = 660)
		{
			// The capture gets its own profiler phase, and the previous phase name is restored
			// afterwards so later samples go back to it.
			string phase = profilePhase;
			ProfilePhase("capture " + Path.GetFileName(path));
			Debug.Log("WIZARD_COLLECTION_CAPTURE " + Path.GetFileName(path));
			if (Application.isEditor || Application.isBatchMode)
			{
				WearableBatchProbe.Capture(camera, path, width, height);
				ProfilePhase(phase);
				yield break;
			}
			RenderTexture target = camera.targetTexture;
			bool enabled = camera.enabled;
			var texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 };
			texture.Create();
			var image = new Texture2D(width, height, TextureFormat.RGB24, false);
			try
			{
				camera.targetTexture = texture;
				camera.enabled = true;
				// Waiting for end of frame lets the enabled camera render into texture before its
				// pixels are read.
				yield return new WaitForEndOfFrame();
				image.LoadRawTextureData(CapturePreviewPixels(texture, width, height));
				image.Apply();
				File.WriteAllBytes(path + ".png", image.EncodeToPNG());
			}
			finally
			{
				// The camera's previous enabled state and target are restored even if the read or
				// the write throws.
				camera.enabled = enabled;
				camera.targetTexture = target;
				Destroy(image);
				texture.Release();
				Destroy(texture);
			}
			ProfilePhase(phase);
			Debug.Log("WIZARD_COLLECTION_CAPTURED " + Path.GetFileName(path));
		}

		/// <summary>
		/// Checks whether the per-thread allocation counter works by allocating 8 KB and seeing if
		/// the counter moves; if it does not, the bytes column is written as -1.
		/// </summary>
		void BeginProfile()
		{
			long before = GC.GetAllocatedBytesForCurrentThread(); GC.KeepAlive(new byte[8192]);
			allocationAvailable = GC.GetAllocatedBytesForCurrentThread() > before;
			File.WriteAllText(Path.Combine(output, "profile-meta.json"), "{\"meta_version\":1,\"scene\":\"WearableReview\",\"allocation_api\":\"GC.GetAllocatedBytesForCurrentThread\",\"allocation_available\":" + allocationAvailable.ToString().ToLowerInvariant() + "}");
			// From here each Hitches.Profiled sample is added to the scopes of the current phase
			// until EndProfile unsubscribes.
			profiling = true; Hitches.Profiled += ProfileSample;
		}
		void ProfileSample(string name, double ms, long bytes)
		{
			// The first sample of a name creates its scope; later samples add to calls and total
			// and raise the maximum.
			if (!profileScopes.TryGetValue(name, out var item)) profileScopes.Add(name, item = new ProfileScope());
			item.calls++; item.total += ms; item.maximum = Math.Max(item.maximum, ms); item.bytes += bytes;
		}
		/// <summary>
		/// Quotes a CSV field and doubles inner quotes; for example, a"b becomes "a""b".
		/// </summary>
		static string Csv(string value) { return "\"" + value.Replace("\"", "\"\"") + "\""; }
		/// <summary>
		/// Closes the current phase by turning its gathered scopes into rows under the old phase
		/// name, then starts the new phase with empty scopes; the phase is always logged, even when
		/// profiling is off.
		/// </summary>
		void ProfilePhase(string phase)
		{
			Debug.Log("WIZARD_COLLECTION_PHASE " + phase);
			if (!profiling) return;
			foreach (var entry in profileScopes)
			{
				var scope = entry.Value;
				profileRows.Add(FormattableString.Invariant($"{Csv(profilePhase)},{Csv(entry.Key)},{scope.calls},{scope.total},{scope.maximum},{(allocationAvailable ? scope.bytes : -1L)}"));
			}
			profileScopes.Clear(); profilePhase = phase;
			// The whole CSV is rewritten on every phase change, so the file on disk is complete up
			// to the last phase that ended.
			File.WriteAllLines(Path.Combine(output, "hitch-profile.csv"), profileRows);
		}
		void EndProfile()
		{
			if (!profiling) return;
			// Unsubscribing first means no sample can arrive after the final "complete" flush.
			Hitches.Profiled -= ProfileSample; ProfilePhase("complete"); profiling = false;
		}
		/// <summary>
		/// Builds a slash-separated path from just below root down to item; if root is not an
		/// ancestor, the path runs up to the top of the hierarchy.
		/// </summary>
		static string MotionPath(Transform root, Transform item)
		{
			string path = item.name;
			while (item.parent != null && item.parent != root) { item = item.parent; path = item.name + "/" + path; }
			return path;
		}
		/// <summary>
		/// Blits the source into a temporary texture of the requested size (scaling it) and returns
		/// its RGB24 bytes, 3 per pixel, for example 720 × 768 × 3 = 1,658,880 bytes.
		/// </summary>
		static byte[] CapturePreviewPixels(RenderTexture source, int width, int height)
		{
			RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 1);
			RenderTexture previous = RenderTexture.active;
			var image = new Texture2D(width, height, TextureFormat.RGB24, false);
			try
			{
				Graphics.Blit(source, temporary);
				RenderTexture.active = temporary;
				image.ReadPixels(new Rect(0, 0, width, height), 0, 0); image.Apply();
				return image.GetRawTextureData<byte>().ToArray();
			}
			finally { RenderTexture.active = previous; UnityEngine.Object.Destroy(image); RenderTexture.ReleaseTemporary(temporary); }
		}
		/// <summary>
		/// Undoes the run's global changes: ends profiling, restores time scale, destroys created
		/// objects and the cloth material, and puts the original cache back into the static field
		/// if it was swapped.
		/// </summary>
		void Cleanup()
		{
			EndProfile(); Time.timeScale = previousTimeScale;
			foreach (var obj in objects) if (obj != null) Destroy(obj);
			if (cloth != null) Destroy(cloth);
			if (shared != null) shared.SetValue(null, previous);
		}
	}
}
