/*
 * Downloads and installs a selection of collection items, keeping their packages pinned until the
 * next selection or disposal. Prepare swaps the pin and starts Complete, which ensures each
 * distinct package, then loads every item under one read snapshot. A shared revision counter makes
 * stale or disposed runs return false without setting Failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>Delivers collection items: one joint ensure over the distinct content packages of the
    /// selected items takes exactly ONE pin (released the moment the selection changes), and the ready
    /// items install together inside a single read snapshot.</summary>
    public sealed class CollectionDelivery : IDisposable
    {
        readonly ContentCache content;
        IDisposable pin;
        int revision;
        bool disposed;
        public string Failure { get; private set; }
        public CollectionDelivery(ContentCache content = null) { this.content = content ?? ContentCache.Shared; }
        public Task<bool> Prepare(System.Collections.Generic.IEnumerable<Oddment> look, ContentPriority priority)
        {
            if (disposed) throw new ObjectDisposedException(nameof(CollectionDelivery));
            // Capturing the new revision first lets earlier pending Complete calls see that they
            // are superseded.
            int selected = ++revision;
            Failure = null; pin?.Dispose();
            Oddment[] items = look.Where(i => CollectionAsset.ValidItem(i) && i.contentPackage != null).ToArray();
            pin = content.Pin(items.Select(i => i.contentPackage.packageHash));
            return Complete(items, priority, selected);
        }
        async Task<bool> Complete(Oddment[] items, ContentPriority priority, int selected)
        {
            try
            {
                // Grouping by hash ensures each package once even when several items share it.
                var states = await Task.WhenAll(items.GroupBy(i => i.contentPackage.packageHash)
                    .Select(g => content.Ensure(g.First().contentPackage, priority)));
                if (disposed || selected != revision) return false;
                if (states.Any(s => s != ContentState.Ready)) { Failure = "Unable to download collection content."; return false; }
                using (CollectionAsset.BeginReadSnapshot())
                    foreach (Oddment item in items)
                        try { CollectionAsset.LoadDownloaded(item, content); }
                        catch { content.Invalidate(item.contentPackage.packageHash); throw; }
                return true;
            }
            catch (Exception thrown)
            {
                if (!disposed && selected == revision) Failure = thrown.Message;
                return false;
            }
        }
        /// <summary>
        /// Bumping revision makes any pending Complete return false, and the disposed guard
        /// releases the pin only once.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; revision++; pin?.Dispose(); pin = null; }
    }
}
