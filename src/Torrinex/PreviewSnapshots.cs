using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>
    /// Renders every wizard, rod and shop preview through a pooled <see cref="OddmentPreview"/>, then freezes the
    /// settled frame into a RenderTexture still that the UI shows as a RawImage. Stills are CAPPED (LRU) so a
    /// grind that unlocks hundreds of wizards / rods can never exhaust VRAM; overflow evicts the
    /// least-recently-used still.
    /// </summary>
    public static class PreviewSnapshots
    {
        /// <summary>
        /// Upper bound on cached stills; storing the 121st evicts the least-recently-used one.
        /// </summary>
        public const int Capacity = 120;
        public const int BuildsPerFrame = 2;
        /// <summary>
        /// Once 4 ms have passed this frame, no further build is started, but a single slow build
        /// can still run past the budget.
        /// </summary>
        const double BuildBudgetMs = 4;

        static readonly Dictionary<string, RenderTexture> stills = new Dictionary<string, RenderTexture>();
        static readonly LinkedList<string> recent = new LinkedList<string>();
        static readonly Queue<Job> queue = new Queue<Job>();

        /// <summary>
        /// key is null for live jobs, so a live result is never looked up in or written to the
        /// still cache.
        /// </summary>
        sealed class Job { public RawImage target; public string key; public Action<OddmentPreview> build; public bool live; }
        static Runner runner;

        // Transient drain state that a Play-mode "Reload Domain: Disabled" session would otherwise carry across.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { stills.Clear(); recent.Clear(); queue.Clear(); loading.Clear(); failed.Clear(); current.Clear(); runner = null; }

        static readonly HashSet<RawImage> loading = new HashSet<RawImage>();
        static readonly HashSet<RawImage> failed = new HashSet<RawImage>();
        static readonly Dictionary<RawImage, Job> current = new Dictionary<RawImage, Job>();

        /// <summary>
        /// A job is stale once its target has been given a newer job or had its entry removed;
        /// reference equality tells the jobs apart.
        /// </summary>
        static bool Stale(Job job) => !(current.TryGetValue(job.target, out var c) && c == job);
        /// <summary>
        /// Only the job that still owns the target clears its entry, so an older job finishing late
        /// never erases a newer one.
        /// </summary>
        static void Done(Job job) { if (!Stale(job)) current.Remove(job.target); }

        /// <summary>True if a slot of the set lies inside the hierarchy. Destroyed slots are pruned first.</summary>
        static bool AnyUnder(HashSet<RawImage> set, Transform root)
        {
            // Unity's null check also matches destroyed slots, which would otherwise stay in the
            // set.
            set.RemoveWhere(t => t == null);
            if (root != null) foreach (var t in set) if (t.transform.IsChildOf(root)) return true;
            return false;
        }

        public static int Cached => stills.Count;
        public static int Pending => queue.Count;
        /// <summary>True while a slot under <paramref name="root"/> is still waiting for its real render.</summary>
        public static bool LoadingIn(Transform root) => AnyUnder(loading, root);
        public static bool FailedIn(Transform root) => AnyUnder(failed, root);

        /// <summary>Show <paramref name="build"/>'s posed result on <paramref name="target"/>. Unless
        /// <paramref name="live"/> is set, the result is frozen into a still cached under <paramref name="key"/>
        /// so an identical card can reuse it; a live preview keeps showing the rig's own texture.</summary>
        public static void Show(RawImage target, string key, Action<OddmentPreview> build, bool live = false)
        {
            // Destroyed targets are ignored.
            if (target == null) return;
            failed.Remove(target);
            // A still is reused only while its RenderTexture is still created; a lost texture
            // falls through to a fresh render.
            if (!live && key != null && stills.TryGetValue(key, out var cached) && cached != null && cached.IsCreated())
            {
                // Removing the current entry makes any job still queued for this target stale, so
                // it is skipped.
                Touch(key); target.texture = cached; target.color = Color.white; loading.Remove(target); current.Remove(target); return;
            }
            target.texture = null;
            target.color = new Color(1, 1, 1, 0);
            // Live previews never count as loading, since they show the rig texture as soon as
            // they are built.
            if (!live) loading.Add(target);
            var job = new Job { target = target, key = live ? null : key, build = build, live = live };
            // Overwriting the entry makes any earlier queued job for this target stale.
            current[target] = job; queue.Enqueue(job);
            if (runner == null)
            {
                var host = new GameObject("PreviewRunner");
                // The runner survives scene loads, so queued jobs keep draining across scene
                // changes.
                UnityEngine.Object.DontDestroyOnLoad(host);
                runner = host.AddComponent<Runner>();
            }
        }
        public static void Unavailable(RawImage target)
        {
            if (target == null) return;
            target.texture = null;
            target.color = MenuArt.Surface;
            // A second call leaves the existing notice in place.
            if (target.transform.Find("PREVIEW NOT AVAILABLE") != null) return;
            // Do not leave a dead black slot behind: the catalog still shows the real text/stat while this
            // preview subtree contains no model.
            var notice = new GameObject("PREVIEW NOT AVAILABLE", typeof(RectTransform), typeof(Text));
            notice.transform.SetParent(target.transform, false);
            var rect = (RectTransform)notice.transform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(12, 12); rect.offsetMax = new Vector2(-12, -12);
            var text = notice.GetComponent<Text>(); text.font = Resources.Load<Font>("ui/PrettyFont");
            // Action-card tiles are narrow: a full-size notice overflowed and clipped.
            var bounds = target.rectTransform.rect;
            text.fontSize = bounds.width > 400 ? 24 : 18; text.color = MenuArt.Text;
            text.text = "PREVIEW NOT AVAILABLE"; text.alignment = TextAnchor.MiddleCenter; text.raycastTarget = false;
        }

        /// <summary>
        /// The front of the list is the most recent key and the tail is the next eviction victim.
        /// </summary>
        static void Touch(string key) { recent.Remove(key); recent.AddFirst(key); }

        static void Store(string key, RenderTexture rt)
        {
            // Replacing a key's texture releases the old one, but never the texture being stored.
            if (stills.TryGetValue(key, out var old) && old != null && old != rt) { old.Release(); UnityEngine.Object.Destroy(old); }
            stills[key] = rt; Touch(key);
            // The key just stored sits at the front, so eviction always takes an older key.
            while (stills.Count > Capacity)
            {
                var victim = recent.Last.Value; recent.RemoveLast();
                if (stills.TryGetValue(victim, out var rto)) { stills.Remove(victim); if (rto != null) { rto.Release(); UnityEngine.Object.Destroy(rto); } }
            }
        }

        /// <summary>Drop cached stills matching a predicate so a tuning change (pose, rim, revolve) re-renders them.</summary>
        public static void ForgetWhere(Func<string, bool> match)
        {
            // The keys are copied first because the dictionary is modified inside the loop.
            foreach (var key in new List<string>(stills.Keys))
                if (match(key)) { var rt = stills[key]; stills.Remove(key); recent.Remove(key); if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); } }
        }

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                long start = Stopwatch.GetTimestamp();
                int builds = 0;
                // At most two builds run per frame. Stale or destroyed jobs do not count toward
                // that limit, so they drain quickly.
                while (builds < BuildsPerFrame && queue.Count > 0 && (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency < BuildBudgetMs)
                {
                    var job = queue.Dequeue();
                    if (Stale(job)) continue;
                    // Destroyed target: drop its loading entry and release ownership without
                    // building.
                    if (job.target == null) { loading.Remove(job.target); Done(job); continue; }          // Popup closed while queued
                    builds++;
                    // Another job with the same key may have stored a still since this one was
                    // queued.
                    if (job.key != null && stills.TryGetValue(job.key, out var rt) && rt != null && rt.IsCreated())
                    { Touch(job.key); job.target.texture = rt; job.target.color = Color.white; loading.Remove(job.target); Done(job); continue; }

                    var preview = job.target.gameObject.AddComponent<OddmentPreview>();
                    try { job.build(preview); }
                    catch (Exception e)
                    {
                        // One malformed/removed item must degrade only its own tile.
                        UnityEngine.Debug.LogWarning("[Torrinex] preview build failed: " + e.GetType().Name);
                        // The failure is limited to this tile: its preview is removed and it shows
                        // the unavailable notice.
                        loading.Remove(job.target); failed.Add(job.target); Done(job); Unavailable(job.target);
                        UnityEngine.Object.Destroy(preview);
                        continue;
                    }
                    job.target.texture = preview.Texture;
                    // Live previews show the rig's texture at once; stills stay hidden until they are captured.
                    job.target.color = job.live ? Color.white : new Color(1, 1, 1, 0);
                    // Settling and capture take several frames, so they run as a coroutine and the
                    // loop does not wait.
                    StartCoroutine(Capture(job, preview));
                }
            }

            IEnumerator Capture(Job job, OddmentPreview preview)
            {
                // Unscaled time keeps the 20 s deadline running while the game is paused or
                // time-scaled.
                float deadline = Time.unscaledTime + 20;
                int settled = 0;
                // Live jobs skip this loop. Stills wait for four consecutive frames with a model,
                // and a frame without one resets the count.
                while (preview != null && job.target != null && !job.live && settled < 4 && !Stale(job))
                {
                    bool ready = HasModel(preview);
                    // The deadline only fails a preview that still has no model; a ready one keeps
                    // counting toward four.
                    if (preview.ArtworkFailed || (!ready && Time.unscaledTime > deadline))
                    { UnityEngine.Debug.LogWarning("[Torrinex] preview artwork missing: " + job.key); loading.Remove(job.target); failed.Add(job.target); Done(job); Unavailable(job.target); UnityEngine.Object.Destroy(preview); yield break; }
                    // Wait until the model has rendered for several consecutive frames.
                    settled = ready ? settled + 1 : 0; yield return null;
                }
                // A newer job owns the target now, so this preview is discarded and nothing is
                // bound.
                if (Stale(job)) { if (preview != null) UnityEngine.Object.Destroy(preview); yield break; }
                loading.Remove(job.target);
                if (preview == null || job.target == null) { Done(job); yield break; }
                job.target.color = Color.white;
                // A live job keeps its preview component, which goes on rendering into the target.
                if (job.live) { Done(job); yield break; }
                // Waiting for the end of the frame lets the preview texture hold this frame's
                // render before it is copied.
                yield return new WaitForEndOfFrame();
                if (Stale(job)) { if (preview != null) UnityEngine.Object.Destroy(preview); yield break; }
                if (preview == null || job.target == null || preview.Texture == null) { Done(job); yield break; }
                // Another job may have stored this key meanwhile; reuse that still instead of
                // creating a duplicate.
                if (job.key != null && stills.TryGetValue(job.key, out var kept) && kept != null && kept.IsCreated())
                { Touch(job.key); job.target.texture = kept; Done(job); UnityEngine.Object.Destroy(preview); yield break; }
                // Freeze the settled frame into its own RenderTexture, bind the snapshot and release the pooled
                // preview. The cache is capped, so memory stays bounded.
                var source = preview.Texture;
                // Depth 0 because only the colour image is copied.
                var rt = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "PreviewStill/" + job.key };
                rt.Create();
                Graphics.Blit(source, rt);
                job.target.texture = rt;
                // A still without a key is bound to the target but is not tracked by the cache or
                // evicted.
                if (job.key != null) Store(job.key, rt);
                Done(job);
                UnityEngine.Object.Destroy(preview);
            }

            // A preview has a model once its artwork is ready and a non-particle renderer is enabled.
            static bool HasModel(OddmentPreview preview)
            {
                if (!preview.ArtworkReady) return false;
                foreach (var r in preview.Rig.GetComponentsInChildren<Renderer>())
                    if (r.enabled && !(r is ParticleSystemRenderer)) return true;
                return false;
            }
        }
    }
}
