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
        internal static Task<Oddment> ResolveCatalog(string id)
        {
            PlayFabShopInventory inventory = PlayFabShopInventory.Instance;
            Oddment cached = inventory.Find(id);
            return cached == null ? inventory.Catalog.Resolve(id) : Task.FromResult(cached);
        }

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
            if (!coordinator.current())
                return false;
            if (ids.Length == 0)
            {
                coordinator.progress(Array.Empty<Oddment>());
                return true;
            }
            await Task.WhenAll(ids.Select(coordinator.Load));
            return coordinator.current() && coordinator.ready.All(item => item != null);
        }
    }
}
