using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Torrinex
{
    internal static partial class PeerLookPreparation
    {
        // Resolves a peer's items and makes each one's content ready (a collection item is also read once, so a
        // bad package fails here and not on the wizard); null once the request is no longer current.
        static async Task<Oddment[]> Prepare(string[] ids, Func<string, Task<Oddment>> resolve, ContentCache content,
                                             Func<bool> current, Func<int, Task> delay)
        {
            var items = new Oddment[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                items[i] = await resolve(ids[i]);
                if (!current()) return null;
                if (items[i] == null) throw new InvalidDataException("Unknown look item " + ids[i]);
            }
            foreach (Oddment item in items.Where(i => i.contentPackage != null))
            {
                ContentState state = await content.Ensure(item.contentPackage, ContentPriority.ActivePreview);
                if (state != ContentState.Ready && delay != null)
                {
                    await delay(1000); // one more try after a pause
                    if (!current()) return null;
                    state = await content.Ensure(item.contentPackage, ContentPriority.ActivePreview);
                }
                if (!current()) return null;
                if (state != ContentState.Ready) throw new IOException("Look content unavailable: " + item.id);
                if (CollectionAsset.ValidItem(item))
                    using (CollectionAsset.BeginReadSnapshot()) CollectionAsset.LoadDownloaded(item, content);
            }
            return items;
        }
    }
}
