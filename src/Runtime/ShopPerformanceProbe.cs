/*
 * Drives the live store and collection menus through a scripted run of opens, page turns, category
 * tabs and item clicks, and writes timings, per-frame costs and screenshots under the output
 * folder. Hitches.Profiled reports scopes to Record, which totals them per name in surfaces; Flush
 * writes those totals as rows tagged with the current phase and clears them. Settle waits for the
 * menu to finish pending work before each next step, and TimedAction clicks one button and samples
 * frames for 0.4 seconds. Telemetry, the price setting and the local owned list are changed during
 * the run and restored in the finally block, which also writes the result files if a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    /// Profiles the real store entries and their phases while the world
    /// supplies the render camera and its gameplay systems.
    public static class ShopPerformanceProbe
    {
        /// <summary>
        /// Totals for one profile name since the last Flush: call count, summed and largest
        /// duration in milliseconds, and summed allocated bytes.
        /// </summary>
        class Scope { public int calls; public double milliseconds; public double maximum; public long bytes; }

        /// <summary>
        /// Yields frames, so it must run as a coroutine. If any step throws, the finally block
        /// still restores state and writes the rows and frames files, but the files written after
        /// it are only produced when the whole run completes.
        /// </summary>
        public static IEnumerator Run(Courtyard world, string output)
        {
            Directory.CreateDirectory(output);
            // Holds one sample of the total used memory counter; frame rows log its LastValue, or
            // -1 when the recorder is not valid.
            using var allocation = ProfilerRecorder.StartNew(
                ProfilerCategory.Memory, "Total Used Memory", 1,
                ProfilerRecorderOptions.Default);
            // Checks that the per-thread allocation counter works here: allocating 8192 bytes must
            // raise it, and KeepAlive keeps the array from being removed as unused. When it is
            // false, Flush writes -1 bytes instead of a misleading zero.
            bool allocationCounterAvailable;
            {
                long before = GC.GetAllocatedBytesForCurrentThread();
                GC.KeepAlive(new byte[8192]);
                allocationCounterAvailable = GC.GetAllocatedBytesForCurrentThread() > before;
            }
            File.WriteAllText(Path.Combine(output, "shop_measurement_validity.txt"),
                string.Format("allocation=" +
                "System.GC.GetAllocatedBytesForCurrentThread available={0}; managed allocation fact recorded from each profiled interaction=true; total memory counter available={1}\n",
                allocationCounterAvailable, allocation.Valid));
            var rows = new List<string> { "phase,profile,calls,total_ms,max_ms,alloc_bytes" };
            // One row per timed open or page turn; the file is rewritten after each page so a
            // later failure keeps earlier rows.
            var routines = new List<string> { "observation,hover" };
            var frames = new List<string> { "phase,frame,ms,managed_collections,bytes" };
            var surfaces = new Dictionary<string, Scope>();
            // Flush reads phase when it runs, so each step must call Flush before changing phase,
            // or earlier samples would be filed under the new label.
            string phase = "startup";
            // Creates a Scope the first time a name is seen. Example: two reports of 3 ms and 5 ms
            // give calls 2, total 8.000 and max 5.000.
            void Record(string name, double ms, long bytes)
            {
                if (!surfaces.TryGetValue(name, out var scope)) surfaces.Add(name, scope = new Scope());
                scope.calls++;
                scope.milliseconds += ms;
                scope.maximum = Math.Max(scope.maximum, ms);
                scope.bytes += bytes;
            }
            void Flush()
            {
                foreach (var item in surfaces)
                {
                    var v = item.Value;
                    // Invariant formatting keeps the decimal point a dot in the CSV whatever the
                    // machine culture is.
                    rows.Add(FormattableString.Invariant($"{phase},{item.Key},{v.calls},{v.milliseconds:0.000},{v.maximum:0.000},{(allocationCounterAvailable ? v.bytes : -1L)}"));
                }
                surfaces.Clear();
            }
            // Yields at least one frame, then keeps waiting while any canvas transform has a
            // particular name, and throws after 40 real seconds. A preview shelf that failed or
            // caches more than 20 entries, or failed snapshots under the canvas, also abort the
            // run. Four more frames let layout settle before the caller measures.
            IEnumerator Settle()
            {
                double deadline = Time.realtimeSinceStartupAsDouble + 40;
                do
                {
                    yield return null;
                    if (Time.realtimeSinceStartupAsDouble > deadline)
                        throw new InvalidOperationException(caa.eei.Cra());
                }
                while (world.Menu.Canvas.GetComponentsInChildren<Transform>().Any(t => t.name == caa.eei.aDj()));
                foreach (WardrobePreviewShelf shelf in world.Menu.Canvas.GetComponentsInChildren<WardrobePreviewShelf>())
                    if (shelf.Failed || shelf.CachedCount > 20)
                        throw new InvalidOperationException(caa.eei.CrB());
                if (PreviewSnapshots.FailedIn(world.Menu.Canvas.transform))
                    throw new InvalidOperationException(caa.eei.Crb());
                for (int settled = 0; settled < 4; settled++) yield return null;
            }
            IEnumerator TimedAction(UnityEngine.UI.Button button, string label, bool close = false)
            {
                // Flushing first sends earlier scopes to the old phase, so only this click's work
                // is labelled with label.
                Flush();
                phase = label;
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                int startedCollections = System.GC.CollectionCount(0);
                // The click itself is reported as its own "probe.click" scope through Hitches.
                using (Hitches.Measure("probe.click"))
                    button.onClick.Invoke();
                double opened = Time.realtimeSinceStartupAsDouble;
                int i = 0;
                while (Time.realtimeSinceStartupAsDouble - opened < 0.4)
                {
                    yield return null;
                    long now = System.Diagnostics.Stopwatch.GetTimestamp();
                    int cyclesNow = System.GC.CollectionCount(0);
                    // Each row holds the time since the previous sample, so the first row includes
                    // the click. Example: 166667 ticks at a Frequency of 10,000,000 gives 16.667
                    // ms; the gen-0 collection count is also a delta.
                    frames.Add(FormattableString.Invariant($"{phase},{i++},{(now - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.000},{cyclesNow - startedCollections},{(allocation.Valid ? allocation.LastValue : -1L)}"));
                    started = now;
                    startedCollections = cyclesNow;
                }
                // A "store.refresh" scope during the action means the click reached the backend,
                // which ends the run with the action's label.
                if (surfaces.TryGetValue("store.refresh", out var refresh) && refresh.calls > 0)
                    throw new InvalidOperationException("A shop summary opened the backend during " + label);
                Flush();
                // Scopes reported after this action, such as closing it, are filed under "between"
                // until the next phase starts.
                phase = "between";
                if (close)
                {
                    // Presses the button named "Back" and waits two frames so the next action
                    // starts from the list again.
                    world.Menu.Canvas.GetComponentsInChildren<Button>().First(b => b.name == "Back").onClick.Invoke();
                    yield return null;
                    yield return null;
                }
            }

            // Subscribed before the try so the finally's unsubscribe always matches it.
            Hitches.Profiled += Record;
            var telemetry = UnityEngine.Object.FindFirstObjectByType<Telemetry>();
            // Telemetry is only ever re-enabled later if it was enabled here.
            bool wasReporting = telemetry != null && telemetry.enabled;
            bool priceSettingWasEnabled = PlayFabShopSettings.Current.enabled;
            // Stays null until the profile is swapped, so the finally block only restores the
            // owned list if that step ran.
            OddmentProfile realSavedProfile = null;
            List<string> realSavedOwned = null;
            try
            {
                // Runs synchronously before any menu step and throws if the shell or envelope
                // checks fail.
                BuildBoundsFixture();
                world.Menu.ShowRoot(MenuPage.Home);
                yield return null;

                // "Topper" is built with a null item; every other id must match a store item by id
                // or recipe, or the run stops.
                string[] fixtureItems = { "Topper", "Face", "Neckwear", "Hair", "Headwear" };
                for (int itemIndex = 0; itemIndex < fixtureItems.Length; itemIndex++)
                {
                    string id = fixtureItems[itemIndex];
                    Oddment item = id != "Topper"
                        ? OddmentStore.Current.Items.FirstOrDefault(candidate => candidate.id == id || candidate.recipe == id)
                        : null;
                    if (id != "Topper" && item == null)
                        throw new InvalidOperationException("No synthetic item exists for " + id);
                    // Each item is built twice, each pass in its own phase, so first and repeated
                    // builds can be compared.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        Flush();
                        phase = "prepare_" + id + "_" + pass;
                        // The preview is built inside a "probe.profile" scope, kept for two
                        // frames, destroyed, and given one more frame.
                        var closedPreview = new GameObject("CloseObservedOddmentPreview");
                        var closedMaterial = closedPreview.AddComponent<OddmentPreview>();
                        using (Hitches.Measure("probe.profile"))
                            closedMaterial.Build(item, world.LocalWizard.appearance, 95, true, false, 1.7391304f, false, null, false, false, true, null, 0f, null, true);
                        yield return null;
                        yield return null;
                        UnityEngine.Object.Destroy(closedPreview);
                        yield return null;
                    }
                }

                // The time from opening the store to Settle finishing becomes the first routine
                // row.
                double shopOpened = Time.realtimeSinceStartupAsDouble;
                world.Menu.OpenOddments();
                yield return Settle();
                routines.Add(string.Format(CultureInfo.InvariantCulture, caa.eei.Cml(), (Time.realtimeSinceStartupAsDouble - shopOpened) * 1000.0));
                // Ends when the next-page button is missing or not interactable. Each pass goes
                // forward, back and forward again, timing both directions, and leaves the menu on
                // page+1 for the next check.
                for (int page = 0; ; page++)
                {
                    Button next = world.Menu.Canvas.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == caa.eei.tm());
                    if (next == null || !next.interactable) break;
                    Flush();
                    phase = caa.eei.CmM() + (page + 1);
                    double stepStarted = Time.realtimeSinceStartupAsDouble;
                    next.onClick.Invoke();
                    yield return Settle();
                    routines.Add(string.Format(CultureInfo.InvariantCulture, caa.eei.Cmm(), page + 1, (Time.realtimeSinceStartupAsDouble - stepStarted) * 1000.0));
                    // Screenshots are skipped in the editor; waiting for end of frame lets the
                    // capture see the finished frame, and the texture is destroyed after encoding.
                    if (!Application.isEditor)
                    {
                        yield return new WaitForEndOfFrame();
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(Path.Combine(output, caa.eei.CmN() + (page + 1) + caa.eei.BCJ()), shot.EncodeToPNG());
                        UnityEngine.Object.Destroy(shot);
                    }
                    stepStarted = Time.realtimeSinceStartupAsDouble;
                    world.Menu.Canvas.GetComponentsInChildren<Button>().First(b => b.name == caa.eei.tM()).onClick.Invoke();
                    yield return Settle();
                    routines.Add(string.Format(CultureInfo.InvariantCulture, caa.eei.Cmn(), page, (Time.realtimeSinceStartupAsDouble - stepStarted) * 1000.0));
                    stepStarted = Time.realtimeSinceStartupAsDouble;
                    world.Menu.Canvas.GetComponentsInChildren<Button>().First(b => b.name == caa.eei.tm()).onClick.Invoke();
                    yield return Settle();
                    routines.Add(string.Format(CultureInfo.InvariantCulture, caa.eei.CmO(), page + 1, (Time.realtimeSinceStartupAsDouble - stepStarted) * 1000.0));
                    File.WriteAllLines(Path.Combine(output, "observation_probe_routines.csv"), routines);
                }

                // Six runs: store then collection, each with reporting on, off and on. rows.Count
                // in the phase keeps the two reporting-on runs distinct.
                foreach (bool collection in new[] { false, true })
                    foreach (bool reporting in new[] { true, false, true })
                {
                    Flush();
                    phase = (collection ? caa.eei.bdS() : caa.eei.CmP()) + caa.eei.Cmp() + reporting + "_" + rows.Count;
                    // The AND keeps telemetry off for the whole run when it was off at start.
                    if (telemetry != null) telemetry.enabled = reporting & wasReporting;
                    long frameStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                    int frameCollections = System.GC.CollectionCount(0);
                    if (collection) world.Menu.OpenCollection();
                    else world.Menu.OpenOddments();
                    double stepStarted = Time.realtimeSinceStartupAsDouble;
                    int frame = 0;
                    // Samples six real seconds of frames after the menu opens, then returns to
                    // Home before the next run.
                    while (Time.realtimeSinceStartupAsDouble - stepStarted < 6)
                    {
                        yield return null;
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        int cyclesNow = System.GC.CollectionCount(0);
                        frames.Add(FormattableString.Invariant($"{phase},{frame++},{(now - frameStarted) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.000},{cyclesNow - frameCollections},{(allocation.Valid ? allocation.LastValue : -1L)}"));
                        frameStarted = now;
                        frameCollections = cyclesNow;
                    }
                    if (!Application.isEditor)
                    {
                        yield return new WaitForEndOfFrame();
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(Path.Combine(output, phase + caa.eei.BCJ()), shot.EncodeToPNG());
                        UnityEngine.Object.Destroy(shot);
                    }
                    world.Menu.ShowRoot(MenuPage.Home);
                    yield return null;
                }

                // fixtureProfile is the same object as the saved profile, so the owned list
                // replaced below is the live one until the finally block puts the saved list back.
                PlayFabShopSettings.Current.enabled = false;
                realSavedProfile = OddmentStore.Local.Profile;
                realSavedOwned = realSavedProfile.owned;
                OddmentProfile fixtureProfile = realSavedProfile;
                // Generate every advertised recipe so the grid exercises the same
                // complete catalogue as its category filters.
                fixtureProfile.owned = OddmentStore.Local.Items.Select(i => i.id).ToList();
                // The collection opens only for the first category; later ones just switch tabs
                // within it.
                bool openedCollection = false;
                foreach (string category in new[] { caa.eei.aDR(), caa.eei.aDS(), caa.eei.aDt(), caa.eei.aDV() })
                {
                    Flush();
                    phase = caa.eei.Cmq() + category.Replace(' ', '-');
                    long frameStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                    int frameCollections = System.GC.CollectionCount(0);
                    if (!openedCollection)
                    {
                        world.Menu.OpenCollection();
                        openedCollection = true;
                    }
                    // A tab is found by its name prefix and the text of its label; a missing tab
                    // stops the run with the category name.
                    Button tab = world.Menu.Canvas.GetComponentsInChildren<Button>()
                        .FirstOrDefault(b => b.name.StartsWith(caa.eei.ch()) && b.GetComponentInChildren<Text>()?.text == category);
                    if (tab == null)
                        throw new InvalidOperationException(caa.eei.CmR() + category);
                    tab.onClick.Invoke();
                    double stepStarted = Time.realtimeSinceStartupAsDouble;
                    int frame = 0;
                    // Four seconds of frames after the tab click, then Settle, so the tile list
                    // below is taken after loading ends.
                    while (Time.realtimeSinceStartupAsDouble - stepStarted < 4)
                    {
                        yield return null;
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        int cyclesNow = System.GC.CollectionCount(0);
                        frames.Add(FormattableString.Invariant($"{phase},{frame++},{(now - frameStarted) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.000},{cyclesNow - frameCollections},{(allocation.Valid ? allocation.LastValue : -1L)}"));
                        frameStarted = now;
                        frameCollections = cyclesNow;
                    }
                    yield return Settle();
                    // Tiles are captured once and all clicked in two passes; Substring(10) drops
                    // the first ten characters of each tile name for the label.
                    Button[] tiles = world.Menu.Canvas.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith(caa.eei.cw())).ToArray();
                    for (int pass = 0; pass < 2; pass++)
                        foreach (var tile in tiles)
                            yield return TimedAction(tile, caa.eei.Cmr() + category.Replace(' ', '-') + "_" + tile.name.Substring(10) + "_" + pass);
                    if (!Application.isEditor)
                    {
                        yield return new WaitForEndOfFrame();
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(Path.Combine(output, caa.eei.CmS() + category.Replace(' ', '-') + caa.eei.BCJ()), shot.EncodeToPNG());
                        UnityEngine.Object.Destroy(shot);
                    }
                }

                // Presses a named button and waits for it to settle before paging the collection.
                world.Menu.Canvas.GetComponentsInChildren<Button>().First(b => b.name == caa.eei.Cmg()).onClick.Invoke();
                yield return Settle();
                // Collection pages count from 1; each pass goes forward, back and forward again,
                // timing the first two moves.
                for (int collectionPage = 1; ; collectionPage++)
                {
                    Button next = world.Menu.Canvas.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == caa.eei.cu());
                    if (next == null || !next.interactable) break;
                    Flush();
                    phase = caa.eei.Cms() + collectionPage;
                    double stepStarted = Time.realtimeSinceStartupAsDouble;
                    next.onClick.Invoke();
                    yield return Settle();
                    routines.Add(string.Format(CultureInfo.InvariantCulture, caa.eei.CmT(), collectionPage, (Time.realtimeSinceStartupAsDouble - stepStarted) * 1000.0));
                    stepStarted = Time.realtimeSinceStartupAsDouble;
                    world.Menu.Canvas.GetComponentsInChildren<Button>().First(b => b.name == caa.eei.ct()).onClick.Invoke();
                    yield return Settle();
                    routines.Add(string.Format(CultureInfo.InvariantCulture, caa.eei.Cmt(), collectionPage - 1, (Time.realtimeSinceStartupAsDouble - stepStarted) * 1000.0));
                    world.Menu.Canvas.GetComponentsInChildren<Button>().First(b => b.name == caa.eei.cu()).onClick.Invoke();
                    yield return Settle();
                    File.WriteAllLines(Path.Combine(output, "observation_probe_routines.csv"), routines);
                }

                // Reopens the store for three categories and clicks every button under a named
                // grid twice. Close is true so Back returns to the list after each click, and
                // commas in names are replaced so the CSV columns stay aligned.
                world.Menu.OpenOddments();
                yield return Settle();
                foreach (string category in new[] { caa.eei.aDR(), caa.eei.aDt(), caa.eei.aDV() })
                {
                    world.Menu.Canvas.GetComponentsInChildren<Button>()
                        .First(b => b.name.StartsWith(caa.eei.Ty()) && b.GetComponentInChildren<Text>()?.text == category)
                        .onClick.Invoke();
                    yield return Settle();
                    Transform grid = world.Menu.Canvas.GetComponentsInChildren<Transform>().First(t => t.name == caa.eei.tc());
                    Button[] wearables = grid.GetComponentsInChildren<Button>();
                    for (int pass = 0; pass < 2; pass++)
                        foreach (var wearable in wearables)
                            yield return TimedAction(wearable, caa.eei.CmU() + category.Replace(' ', '-') + "_" + wearable.name.Replace(',', '_') + "_" + pass, true);
                }
                world.Menu.ShowRoot(MenuPage.Home);
                yield return null;
                // The last Flush writes the remaining scopes under the final phase before the
                // finally block writes rows.
                Flush();
            }
            finally
            {
                // Undoes each change made above and writes rows and frames whether the run
                // finished or threw.
                Hitches.Profiled -= Record;
                if (telemetry != null) telemetry.enabled = wasReporting;
                if (realSavedProfile != null) realSavedProfile.owned = realSavedOwned;
                PlayFabShopSettings.Current.enabled = priceSettingWasEnabled;
                File.WriteAllLines(Path.Combine(output, caa.eei.CmV()), rows);
                File.WriteAllLines(Path.Combine(output, "observation_probe_frames.csv"), frames);
            }
            File.WriteAllText(Path.Combine(output, caa.eei.Cch()), caa.eei.bLC());
            UnityEngine.Debug.Log("Shop performance profile written to " + output);
        }

        /// <summary>
        /// Self-check on a cube placed far from the scene at (30000, -30000, 0). It checks that
        /// shell generation matches with or without a callback and that the neck envelope repeats
        /// exactly, widens when the mesh is made 20 percent wider, and follows the body when it
        /// moves. Every object made here is destroyed in the finally block.
        /// </summary>
        static void BuildBoundsFixture()
        {
            var root = new GameObject("BoundsFixture");
            root.transform.position = new Vector3(30000f, -30000f, 0f);
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.transform.SetParent(root.transform, false);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            body.transform.localPosition = Vector3.up * 1.18f;
            body.transform.localScale = Vector3.one * 0.6f;
            var mesh = body.GetComponent<MeshFilter>();
            // A copy of the mesh, so editing its vertices does not change the cube mesh other
            // objects share; it is destroyed at the end.
            var widened = UnityEngine.Object.Instantiate(mesh.sharedMesh);
            mesh.sharedMesh = widened;
            try
            {
                // Each check runs twice so the second call sees any warmed state from the first.
                VerifyShell();
                VerifyShell();
                var first = Envelope();
                var second = Envelope();
                if (Vector3.Distance(first, second) > 0.000001f)
                    throw new InvalidOperationException("Normal Appearance refresh mutated the cached measurement state");

                var vertices = widened.vertices;
                // Example: the cube's local half-width of 0.5 becomes 0.6; at scale 0.6 that is
                // 0.30 to 0.36 in the world, which the 0.05 threshold below must detect.
                for (int i = 0; i < vertices.Length; i++) vertices[i].x *= 1.2f;
                widened.vertices = vertices;
                // Without this the bounds would keep the old, narrower size.
                widened.RecalculateBounds();
                // Warmed presentation state must not retain the old tight
                // fit after the authored mesh becomes twenty percent wider.
                VerifyShell();
                VerifyShell();
                var widenedEnvelope = Envelope();
                float before = widenedEnvelope.x - first.x;
                if (before < 0.05f)
                    throw new InvalidOperationException("Expansion did not widen the synthetic fixture");

                // A 0.08 move must shift the envelope by at least 0.07, which leaves 0.01 of
                // tolerance.
                body.transform.localPosition += Vector3.right * 0.08f;
                VerifyShell();
                VerifyShell();
                float after = Envelope().x - widenedEnvelope.x;
                if (after < 0.07f)
                    throw new InvalidOperationException("Movement changed the recipe envelope");
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(widened);
            }

            // Generates capsules with a null callback and with a no-op callback, and requires
            // equal counts, anchors, ends and radii within 1e-6.
            void VerifyShell()
            {
                List<WearableSurfaceRecipe.Capsule> plain = WearableBodyShell.Generate(root.transform, false, null);
                List<WearableSurfaceRecipe.Capsule> observed = WearableBodyShell.Generate(root.transform, false, (_, _, _, _) => { });
                if (plain.Count != observed.Count)
                    throw new InvalidOperationException(caa.eei.bkQ());
                for (int index = 0; index < plain.Count; index++)
                {
                    if (plain[index].anchor != observed[index].anchor ||
                        Vector3.Distance(plain[index].a, observed[index].a) > 0.000001f ||
                        Vector3.Distance(plain[index].b, observed[index].b) > 0.000001f ||
                        Mathf.Abs(plain[index].radius - observed[index].radius) > 0.000001f)
                        throw new InvalidOperationException(caa.eei.bkq());
                }
            }

            // Builds a new envelope for each call, so two results can only differ through state
            // kept outside the instance; it fits at (0.2, 1.18, 0) with both transforms set to the
            // fixture root.
            Vector3 Envelope() => new WearableNeckEnvelope(null, null, root.transform, root.transform,
                null, 1.18f, true).Fit(new Vector3(0.2f, 1.18f, 0f), 0.2f, 0.08f);
        }
    }
}
