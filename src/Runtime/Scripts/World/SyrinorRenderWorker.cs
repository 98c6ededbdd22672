/*
 * Runs as a headless render job when the command line carries a flag followed by the path of a
 * JSON request. It waits for the courtyard's local wizard, builds a model from the request's input
 * directory onto a preview of that wizard, and writes PNG captures from four angles plus a view of
 * the model alone from below. Turntable sheets and a thumbnail can follow. The model must hold no
 * colliders or rigidbodies. A marker file is written last, and the process quits with 0 on success
 * or 1 on any exception.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torrinex
{
    public sealed class SyrinorRenderWorker : MonoBehaviour
    {
        /// <summary>
        /// input and output are directories; thumbnail is a full file path and is not placed under
        /// output.
        /// </summary>
        [Serializable] public sealed class Request { public string input, output, thumbnail; public bool turntables; }
        /// <summary>
        /// Path of the request JSON file, taken from the argument after the flag.
        /// </summary>
        string request;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            var args = Environment.GetCommandLineArgs();
            var at = Array.IndexOf(args, CurrencyStore.En.BCc());
            // Returns without a worker when the flag is absent or is the last argument with no
            // value after it.
            if (at < 0 || at + 1 >= args.Length) return;
            // Kept across scene loads so the worker survives while the game finishes loading.
            var go = new GameObject(CurrencyStore.En.BCD()); DontDestroyOnLoad(go);
            go.AddComponent<SyrinorRenderWorker>().request = args[at + 1];
        }
        IEnumerator Start()
        {
            // Polls once per frame on real time, so the 90 s limit holds even if timeScale is
            // zero.
            var deadline = Time.realtimeSinceStartup + 90f; Courtyard world = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                world = FindFirstObjectByType<Courtyard>();
                if (world?.LocalWizard?.appearance?.Wardrobe) break;
                yield return null;
            }
            try
            {
                // Reached after a timeout, and sends control to the catch for exit code 1.
                if (world?.LocalWizard?.appearance?.Wardrobe == null) throw new Exception(CurrencyStore.En.CCt());
                Render(world); Application.Quit(0);
            }
            catch (Exception ex) { Debug.LogException(ex); Application.Quit(1); }
        }
        void Render(Courtyard world)
        {
            var r = JsonUtility.FromJson<Request>(File.ReadAllText(request));
            if (string.IsNullOrEmpty(r.input) || string.IsNullOrEmpty(r.output)) throw new Exception(CurrencyStore.En.BCd());
            // Game time is frozen so nothing animates between captures; every pose below is set by
            // explicit sampling.
            Directory.CreateDirectory(r.output); Time.timeScale = 0;
            var preview = new GameObject(CurrencyStore.En.BCE()).AddComponent<OddmentPreview>();
            preview.Build(null, world.LocalWizard.appearance, 91, false, false, 1, false, null, false, false, true, null, 0, null, true);
            var idle = preview.Rig.GetComponent<WizardPreviewIdle>();
            // The idle component is disabled so it cannot overwrite the pose, and it is sampled at
            // a fixed 1.3 s with the face, so every capture starts from the same frame.
            if (idle) { idle.enabled = false; idle.Sample(1.3f); }
            preview.Wardrobe.AnimateFace(1.3f);
            var camera = preview.Rig.parent.GetComponentInChildren<Camera>();
            camera.backgroundColor = new(.14f, .2f, .23f);
            foreach (Transform c in camera.transform) if (c.name == CurrencyStore.En.BCe()) c.gameObject.SetActive(false);
            var dust = preview.Rig.parent.Find(CurrencyStore.En.BCF());
            if (dust) dust.gameObject.SetActive(false);
            // Each existing child of this named holder is deactivated so only the newly built
            // model shows there.
            var parked = preview.Wardrobe.Presentation.Find(CurrencyStore.En.Bbc()); foreach (Transform m in parked) m.gameObject.SetActive(false);
            var model = SyrinorAsset.BuildFromDirectory(new() { id = CurrencyStore.En.BCf(), castAsset = CurrencyStore.En.BCG(), recipe = CurrencyStore.En.arR(), slot = CurrencyStore.En.aDW(), castPlacement = new() }, parked, r.input);
            // Only look beside the model in the render container; the running game's
            // camera may own a different light of the same name.
            var key = preview.Rig.parent.GetComponentsInChildren<Light>().FirstOrDefault(l => l.name == CurrencyStore.En.bmb());
            if (key) preview.Wardrobe.SetPresentationKey(key);
            var views = new[] { 180f, 150f, 90f, 0f }; var names = new[] { CurrencyStore.En.BCg(), CurrencyStore.En.BCH(), CurrencyStore.En.BCh(), CurrencyStore.En.BCI() };
            for (int i = 0; i < views.Length; i++)
            {
                // Frame refits the camera after each yaw, because the wizard's extents change with
                // rotation.
                preview.Rig.localRotation = Quaternion.Euler(0, views[i], 0); Frame(camera, preview.Rig.gameObject);
                Capture(camera, Path.Combine(r.output, CurrencyStore.En.BCi() + names[i] + CurrencyStore.En.BCJ()));
            }
            // From here on only the model is drawn, so every other renderer under the rig is
            // turned off.
            foreach (var x in preview.Rig.GetComponentsInChildren<Renderer>()) if (!x.transform.IsChildOf(model.transform)) x.enabled = false;
            // The camera pose is saved before the bottom view so Review can start from the same
            // framing.
            var view = (camera.transform.position, camera.transform.rotation);
            preview.Rig.localRotation = Quaternion.Euler(0, 180, 0); var b = BoundsOf(model);
            // Looks up at the model from below, using world forward as up. Frame then sets
            // position to center minus 5 along the new forward, so the 3-unit offset only fixes
            // the direction.
            camera.transform.position = b.center - Vector3.up * 3; camera.transform.LookAt(b.center, Vector3.forward); Frame(camera, model);
            Capture(camera, Path.Combine(r.output, CurrencyStore.En.BCj()));
            if (r.turntables || !string.IsNullOrEmpty(r.thumbnail))
            {
                // This re-enables every renderer under the rig, including those on inactive
                // objects, not just the ones turned off above.
                foreach (var x in preview.Rig.GetComponentsInChildren<Renderer>(true)) x.enabled = true;
                camera.transform.SetPositionAndRotation(view.position, view.rotation);
                Review(r, preview, camera, model, idle);
            }
            // Checked after all images are written, so a failing model still leaves its captures
            // but gets exit code 1 and no marker.
            if (model.GetComponentsInChildren<Collider>().Length + model.GetComponentsInChildren<Rigidbody>().Length > 0) throw new Exception(CurrencyStore.En.BCK());
            // Written last, so the file's presence means every earlier step finished.
            File.WriteAllText(Path.Combine(r.output, CurrencyStore.En.BCk()), CurrencyStore.En.BCL());
        }
        void Review(Request r, OddmentPreview preview, Camera camera, GameObject asset, WizardPreviewIdle idle)
        {
            var wizard = preview.Rig.GetComponent<WizardAppearance>();
            var motion = asset.GetComponent<SyrinorMotion>();
            // The body's rest transform is restored before each pose so poses cannot accumulate
            // across frames.
            var rest = (wizard.VisualBody.localPosition, wizard.VisualBody.localRotation);
            void pose(float t)
            {
                wizard.VisualBody.localPosition = rest.Item1; wizard.VisualBody.localRotation = rest.Item2;
                // Uses the same 1.3 s base as the still captures, so t = 0 matches them.
                if (idle) idle.Sample(1.3f + t); else wizard.PoseShowcase(1.3f + t);
            }
            var loop = 3f;
            var data = JsonUtility.FromJson<SyrinorMeshData>(File.ReadAllText(Path.Combine(r.input, CurrencyStore.En.ari())));
            // The longest motion layer period sets the loop, clamped to 1.5–8 s; periods 2 and 10
            // give 8.
            if (data.motion?.layers != null && data.motion.layers.Length > 0) loop = Mathf.Clamp(data.motion.layers.Max(l => l.period), 1.5f, 8);
            // The first pass only measures the union of the rig's bounds over all frames. The
            // second frames the camera once, at frame 0, from that union, so the subject keeps one
            // scale and position across the whole sheet.
            void sheet(string name, int frames, int size, float zoom, Action<int, float> pose)
            {
                Bounds? box = null;
                for (int pass = 0; pass < 2; pass++) for (int i = 0; i < frames; i++)
                {
                    // u = i / frames never reaches 1 (16 frames give 0 to 0.9375), so the last
                    // frame stops one step short of the first and the sheet loops cleanly.
                    var u = (float)i / frames; pose(i, u); if (motion) motion.Sample(u * loop, Vector3.zero);
                    if (pass == 0) { var b = BoundsOf(preview.Rig.gameObject); if (box == null) box = b; else { var f = box.Value; f.Encapsulate(b); box = f; } }
                    else
                    {
                        // Only position and size change; the camera keeps its restored rotation,
                        // and a larger zoom widens the view so the subject appears smaller.
                        if (i == 0) { var b = box.Value; camera.orthographic = true; camera.orthographicSize = Mathf.Max(b.size.y, b.size.x, b.size.z) * .6f * zoom; camera.transform.position = b.center - camera.transform.forward * 6; }
                        Capture(camera, Path.Combine(r.output, string.Format(CurrencyStore.En.CCT(), name, i)), size, size);
                    }
                }
            }
            if (r.turntables)
            {
                sheet(CurrencyStore.En.BCl(), 16, 512, 1, (i, u) => { pose(u * loop); preview.Rig.localRotation = Quaternion.Euler(0, 180 + u * 360, 0); });
                sheet(CurrencyStore.En.BCM(), 16, 512, 1, (i, u) => { wizard.PoseRunPreview(u * 4 * Mathf.PI / 12.924999f); preview.Rig.localRotation = Quaternion.Euler(0, 180 + u * 360, 0); });
                sheet(CurrencyStore.En.BCm(), 16, 512, 1, (i, u) => { wizard.PoseFlightPreview(u * 2); preview.Rig.localRotation = Quaternion.Euler(0, 180 + u * 360, 0); });
                // The rig and pose stay fixed here, so only the model's own motion changes across
                // the 24 frames.
                sheet(CurrencyStore.En.BCN(), 24, 512, 1, (i, u) => { pose(0); preview.Rig.localRotation = Quaternion.Euler(0, 155, 0); });
                sheet(CurrencyStore.En.BCn(), 8, 512, 3.2f, (i, u) => { wizard.PoseRunPreview(u * 2 * Mathf.PI / 12.924999f); preview.Rig.localRotation = Quaternion.Euler(0, 180 + u * 360, 0); });
                // Writes 24 / loop with the invariant culture so the decimal separator does not
                // depend on the machine's locale; a 3 s loop writes 8.
                File.WriteAllText(Path.Combine(r.output, CurrencyStore.En.BCO()), CurrencyStore.En.BCo() + (24 / loop).ToString(CurrencyStore.En.LF(), System.Globalization.CultureInfo.InvariantCulture) + CurrencyStore.En.BCP());
            }
            if (!string.IsNullOrEmpty(r.thumbnail))
            {
                pose(0); if (motion) motion.Sample(0, Vector3.zero);
                preview.Rig.localRotation = Quaternion.Euler(0, 155, 0);
                // The bounds are stretched to a point 1.12 up in the model's parent space so that
                // height always stays in frame.
                var b = BoundsOf(asset); b.Encapsulate(asset.transform.parent.TransformPoint(new(0, 1.12f, 0)));
                // Width is scaled by 0.75, which is 480/640, to fit the 4:3 thumbnail, because
                // orthographic size measures half the height.
                camera.orthographic = true; camera.orthographicSize = Mathf.Max(b.size.y, b.size.x * .75f) * .62f; camera.transform.position = b.center - camera.transform.forward * 6;
                Capture(camera, r.thumbnail, 640, 480);
            }
        }
        static Bounds BoundsOf(GameObject root)
        {
            // Only enabled renderers on active objects count, so renderers turned off earlier are
            // excluded; an empty set throws.
            var all = root.GetComponentsInChildren<Renderer>().Where(x => x.enabled && x.gameObject.activeInHierarchy).ToArray(); if (all.Length == 0) throw new Exception(CurrencyStore.En.BCp());
            var b = all[0].bounds; foreach (var x in all.Skip(1)) b.Encapsulate(x.bounds); return b;
        }
        static void Frame(Camera camera, GameObject root)
        {
            // Depth is ignored and there is a 20% margin: bounds 2 tall and 1 wide give size 1.2,
            // or 2.4 units visible.
            var b = BoundsOf(root); camera.orthographic = true; camera.orthographicSize = Mathf.Max(b.size.y, b.size.x) * .6f;
            camera.transform.position = b.center - camera.transform.forward * 5;
        }
        static void Capture(Camera camera, string path, int width = 1024, int height = 1024)
        {
            var previousTarget = camera.targetTexture; var previous = RenderTexture.active;
            // Each capture uses a fresh target with a 24-bit depth buffer and 4x antialiasing, and
            // it is read back without alpha.
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 4 }; target.Create();
            camera.targetTexture = target; camera.Render(); RenderTexture.active = target;
            var image = new Texture2D(width, height, TextureFormat.RGB24, false); image.ReadPixels(new(0, 0, width, height), 0, 0); image.Apply();
            // The previous camera target and active texture are restored before the temporary
            // target is released, so the camera never points at a destroyed texture.
            File.WriteAllBytes(path, image.EncodeToPNG()); camera.targetTexture = previousTarget; RenderTexture.active = previous; target.Release(); Destroy(target); Destroy(image);
        }
    }
}
