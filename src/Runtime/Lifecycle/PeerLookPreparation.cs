/*
 * Turns peer look ids into loaded items for display. PrepareVisible starts one Load per id at once
 * through a shared StreamingCoordinator. Each Load runs Prepare for a single id, then writes its
 * result into that id's slot, so progress lists ready items in id order with gaps removed. The
 * current callback is checked after every await, so a request that is no longer current stops
 * quietly and reports nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Torrinex
{
    // Peer looks arrive as opaque stable IDs. Each one is resolved against the local catalogue
    // and loaded on its own; progress reports every item that is ready so far, and a failure is
    // only reported while the request is still current.
    internal static partial class PeerLookPreparation
    {
        /// <summary>
        /// The shop inventory's cached item is returned without waiting; only a miss goes to the
        /// catalogue.
        /// </summary>
        internal static Task<Oddment> ResolveCatalog(string id)
        {
            PlayFabShopInventory inventory = PlayFabShopInventory.Instance;
            Oddment cached = inventory.Find(id);
            return cached == null ? inventory.Catalog.Resolve(id) : Task.FromResult(cached);
        }

        /// <summary>
        /// State shared by the parallel loads. Slot i of ready belongs to ids[i].
        /// </summary>
        private sealed class StreamingCoordinator
        {
            internal Func<string, Task<Oddment>> resolve;
            internal ContentCache content;
            internal Func<bool> current;
            internal Func<int, Task> delay;
            internal Oddment[] ready;
            internal Action<Oddment[]> progress;
            internal Action<string, Exception> failed;

            internal async Task Load(string id, int index)
            {
                try
                {
                    Oddment[] loaded = await Prepare(new[] { id }, resolve, content, current, delay);
                    // A null result means the request stopped being current during Prepare.
                    if (!current() || loaded == null)
                        return;
                    ready[index] = loaded[0];
                    progress(ready.Where(item => item != null).ToArray());
                }
                catch (Exception ex)
                {
                    if (current())
                        failed(id, ex);
                }
            }
        }

        // Resolves the ids and, for a downloaded collection item, has its package verified on disk and
        // loads it. A download that fails is tried again after a wait (Task.Delay unless one is given);
        // null once the request is no longer current.
        private static async Task<Oddment[]> Prepare(string[] ids, Func<string, Task<Oddment>> resolve,
                                                     ContentCache content, Func<bool> current, Func<int, Task> delay)
        {
            var items = new Oddment[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                items[i] = await resolve(ids[i]);
                if (!current()) return null;
                // An id that resolves to nothing fails the whole call.
                if (items[i] == null) throw new InvalidOperationException("Unknown item " + ids[i] + ".");
            }
            // Only valid collection items that carry a content package are downloaded.
            foreach (Oddment item in items.Where(i => CollectionAsset.ValidItem(i) && i.contentPackage != null))
            {
                ContentState state = await content.Ensure(item.contentPackage, ContentPriority.ActivePreview);
                // At most three Ensure calls are made, with waits of 500 ms and then 1000 ms
                // between them.
                for (int attempt = 1; state != ContentState.Ready && attempt < 3; attempt++)
                {
                    await (delay ?? Task.Delay)(500 * attempt);
                    if (!current()) return null;
                    state = await content.Ensure(item.contentPackage, ContentPriority.ActivePreview);
                }
                if (!current()) return null;
                if (state != ContentState.Ready)
                    throw new InvalidOperationException(content.Failure(item.contentPackage.packageHash) ?? "Unable to download collection content.");
                using (CollectionAsset.BeginReadSnapshot())
                    CollectionAsset.LoadDownloaded(item, content);
            }
            return items;
        }

        internal static async Task<bool> PrepareVisible(string[] ids,
                                                        Func<string, Task<Oddment>> resolve,
                                                        ContentCache content,
                                                        Func<bool> current,
                                                        Action<Oddment[]> progress,
                                                        Action<string, Exception> failed,
                                                        Func<int, Task> delay = null)
        {
            StreamingCoordinator coordinator = new StreamingCoordinator
            {
                resolve = resolve,
                content = content,
                current = current,
                delay = delay,
                progress = progress,
                failed = failed,
                ready = new Oddment[ids.Length]
            };
            // A request that is already stale returns false without calling progress.
            if (!coordinator.current())
                return false;
            // With no ids, progress still fires once, with an empty array.
            if (ids.Length == 0)
            {
                coordinator.progress(Array.Empty<Oddment>());
                return true;
            }
            // Select passes each id with its position, which Load uses as the slot index.
            await Task.WhenAll(ids.Select(coordinator.Load));
            // True only while still current and with every slot filled, so any failed id gives
            // false.
            return coordinator.current() && coordinator.ready.All(item => item != null);
        }
    }
}
