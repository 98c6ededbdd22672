/*
 * Shows a downloadable content package as a shop preview by pinning it in the shared content
 * cache, waiting for the cache to make it ready, and then building the model under this object's
 * transform. All instances share a static reference count per package hash. The full set of pinned
 * hashes is pushed to the cache whenever it changes, so a package stays pinned until its last
 * visual is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed class DownloadedShopVisual : MonoBehaviour
    {
        /// <summary>
        /// Number of live visuals per package hash; a key exists only while its count is above
        /// zero, so Keys is exactly the pinned set.
        /// </summary>
        static readonly Dictionary<string, int> pins = new Dictionary<string, int>();
        string hash;
        public bool Ready { get; private set; }
        public bool Failed { get; private set; }

        public async void Initialize(Oddment item)
        {
            hash = item.contentPackage.packageHash;
            if (string.IsNullOrEmpty(hash))
            {
                // Cleared so OnDestroy skips unpinning, since no pin was taken for this item.
                hash = null;
                Failed = true;
                return;
            }
            pins[hash] = pins.GetValueOrDefault(hash) + 1;
            ContentCache.Shared.SetPinned(pins.Keys);
            try
            {
                var state = await ContentCache.Shared.Ensure(item.contentPackage, ContentPriority.ActivePreview);
                // Unity's overloaded equality is true here when the object was destroyed during
                // the await, and its OnDestroy has already released the pin.
                if (this == null) return;
                if (state != ContentState.Ready)
                {
                    Failed = true;
                    Debug.LogWarning("Downloaded shop visual " + item.id + " unavailable: " + ContentCache.Shared.Failure(hash));
                    return;
                }
                if (CollectionAsset.ValidItem(item))
                {
                    CollectionAsset.BuildDownloaded(item, transform, null);
                    var fit = CollectionAsset.FitFor(item);
                    if (fit != null) ShopFit.Apply(transform.parent, fit);
                }
                else SyrinorAsset.BuildDownloaded(item, transform, ContentCache.Shared.DirectoryFor(hash));
                Ready = true;
                // Lets an enclosing wardrobe, if there is one, update its presentation now that
                // the model exists.
                GetComponentInParent<ReferenceWardrobe>()?.RefreshPresentation();
            }
            catch (Exception exc)
            {
                if (this != null)
                {
                    Failed = true;
                    Debug.LogWarning("Downloaded shop visual " + item.id + " unavailable: " + exc.Message);
                }
                // Runs whether or not this object survived, so the cache entry is invalidated
                // after any fetch or build exception.
                if (hash != null) ContentCache.Shared.Invalidate(hash);
            }
        }
        void OnDestroy()
        {
            if (hash == null) return;
            // Undoes the increment made in Initialize; at zero the key is removed, so the hash
            // leaves the pinned set sent to the cache.
            int count = pins[hash] - 1;
            pins[hash] = count;
            if (count == 0) pins.Remove(hash);
            ContentCache.Shared.SetPinned(pins.Keys);
        }
    }
}
