/*
 * Keeps a reusable set of 3D item previews for a wardrobe shelf page and shows one of them at a
 * time in a shared render texture. A page is set up by calling BeginPage, then Add for each item,
 * then Prepare. Prepare builds the missing previews in a coroutine, a few at a time, and waits
 * until each one's artwork has settled. Previews that finish without failing are kept in a cache
 * across pages, matched by key and visual signature. Show records the target image and applies it
 * straight away, or once loading ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed class WardrobePreviewShelf : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on cached entries across pages. Prepare evicts the oldest entries that are
        /// not on the current page until the cache is back within this bound.
        /// </summary>
        public const int Capacity = 20;
        public const int PageCapacity = 10;
        /// <summary>
        /// Number of previews that may be built but not yet settled at the same time. Build waits
        /// on this before starting another rig.
        /// </summary>
        public const int WarmupCapacity = 4;
        public bool Loading { get; private set; } = true;
        public bool Failed => entries.Any(e => e.failed);
        public OddmentPreview Active { get; private set; }
        public int Count => entries.Count;
        public int CachedCount => cache.Count;
        public string Look;
        /// <summary>
        /// Optional gate: while it returns true, Build pauses before starting the next preview.
        /// </summary>
        public Func<bool> Hold;
        public bool Contains(string key) => entries.Any(e => e.key == key);

        public void Initialize(WizardAppearance source,float cardAspect)
        {
            appearance=source;
            aspect=cardAspect;
            // Width is fixed at 720 and height follows the card aspect, so an aspect of 0.75 gives
            // 720x960. Every preview renders into this one texture.
            texture=new RenderTexture(720,Mathf.RoundToInt(720f/aspect),24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB)
            {
                name="Wardrobe Preview",
                antiAliasing=4
            };
            texture.Create();
        }
        public void BeginPage()
        {
            StopAllCoroutines();
            Hide();
            selected=null;
            image=null;
            drag=null;
            shown=null;
            // Only completed, non-failed previews survive into the next page. Half-built ones are
            // destroyed, because StopAllCoroutines has just ended their Settle loops.
            foreach(Entry entry in cache.Where(e=>!e.complete||e.failed).ToArray())Remove(entry);
            entries.Clear();
            Loading=true;
        }
        /// <summary>Adds supplied visuals under caller-defined identity.</summary>
        public void Add(string key,Oddment item,Oddment[] look=null,bool previewBundle=true)
        {
            if(entries.Any(e=>e.key==key))return;
            if(entries.Count>=PageCapacity)throw new InvalidOperationException("Drag one shelf page");
            // The signature joins the item's visual key, the bundle flag and the look's visual
            // keys. A cached entry under the same key is reused only if this string matches
            // exactly.
            string visual=OddmentPresentation.VisualKey(item)+"\n"+previewBundle+"\n"+string.Join("+",(look??Array.Empty<Oddment>()).Select(OddmentPresentation.VisualKey));
            Entry entry=cache.Find(e=>e.key==key);
            if(entry!=null&&entry.visual!=visual){Remove(entry);entry=null;}
            if(entry==null)entry=new Entry{key=key,visual=visual,item=item,look=look,previewBundle=previewBundle};
            else cache.Remove(entry);
            entries.Add(entry);cache.Add(entry);
        }
        public void Prepare()
        {
            while(cache.Count>Capacity)Remove(cache.First(e=>!entries.Contains(e)));
            if(entries.All(e=>e.complete)){Loading=false;Activate();return;}
            StartCoroutine(Build());
        }
        private void Remove(Entry entry)
        {
            cache.Remove(entry);
            if(entry.preview!=null){entry.preview.gameObject.SetActive(false);Destroy(entry.preview.gameObject);}
        }
        private IEnumerator Build()
        {
            yield return null;
            yield return null;
            // One 20-second unscaled deadline covers the whole page, including time spent waiting
            // on the warmup limit or Hold.
            float until=Time.unscaledTime+20;
            foreach(Entry entry in entries)
            {
                if(entry.complete)continue;
                while(entries.Count(e=>e.preview!=null&&!e.complete)>=WarmupCapacity||(Hold!=null&&Hold()))
                    yield return null;
                GameObject rig=new("Wardrobe Preview "+entry.key);
                rig.transform.SetParent(transform,false);
                entry.preview=rig.AddComponent<OddmentPreview>();
                try{
                    using(Hitches.Measure("Preview snapshot"))entry.preview.Build(entry.item,appearance,80,true,true,aspect,true,null,true,true,true,entry.look,0,texture,entry.previewBundle);
                }catch(Exception e){Fail(entry,"Model: "+e.Message);}
                // Rendering is switched off right after building, so a preview does not overwrite
                // the shared texture until Activate selects it.
                entry.preview.SetRendering(false);
                StartCoroutine(Settle(entry,until));
                yield return null;
            }
            while(entries.Any(e=>!e.complete))yield return null;
            Loading=false;
            Activate();
        }
        private IEnumerator Settle(Entry entry,float until)
        {
            if(!entry.failed)
            {
                entry.rotation=entry.preview.Rig.localRotation;
                // The artwork must report ready on 4 consecutive frames. Any frame that is not
                // ready resets the counter to 0.
                for(int ready=0;ready<4;)
                {
                    yield return null;
                    DownloadedShopVisual[] downloads=entry.preview.Rig.GetComponentsInChildren<DownloadedShopVisual>();
                    WearableRig[] rigs=entry.preview.Rig.GetComponentsInChildren<WearableRig>();
                    if(entry.preview.ArtworkFailed){Fail(entry,"image unavailable");break;}
                    bool current=entry.preview.ArtworkReady;
                    ready=current?ready+1:0;
                    if(!current&&Time.unscaledTime>until){ Fail(entry,"pending downloads: "+string.Join(",",downloads.Where(v=>!v.Ready).Select(v=>v.name))+"; rigs: "+string.Join(",",rigs.Where(r=>!r.Ready).Select(r=>r.name))); break;}
                }
            }
            entry.complete=true;
            entry.preview.gameObject.SetActive(false);
            // Failed previews are destroyed, so Activate shows the unavailable placeholder for
            // them instead of a rig.
            if(entry.failed){Destroy(entry.preview.gameObject);entry.preview=null;}
        }
        private static void Fail(Entry entry,string reason)
        {
            entry.failed=true;
            Debug.LogWarning("Wardrobe preview unavailable: "+entry.key+" "+reason);
        }
        public OddmentPreview Show(string key,RawImage target,OddmentPreviewDrag input,Quaternion? turn=null,Action<OddmentPreview>onShown=null)
        {
            selected=key;image=target;drag=input;rotation=turn;shown=onShown;
            // While loading, only the request is stored. Build calls Activate when every entry is
            // complete, and onShown fires then.
            if(!Loading)Activate();
            return Active;
        }
        private void Activate()
        {
            Hide();
            if(image==null)return;
            Entry entry=entries.Find(e=>e.key==selected);
            if(entry==null)return;
            if(entry.failed){PreviewSnapshots.Unavailable(image);shown?.Invoke(null);return;}
            if(entry.preview==null)return;
            Active=entry.preview;
            Active.SetRendering(true);
            // An explicit turn wins; otherwise the rig goes back to the rotation captured when its
            // preview settled.
            Active.Rig.localRotation=rotation??entry.rotation;
            Active.enabled=true;
            Active.gameObject.SetActive(true);
            image.color=Color.white;
            image.texture=texture;
            if(drag!=null)drag.rig=Active.Rig;
            shown?.Invoke(Active);
        }
        public void Hide()
        {
            if(Active!=null)Active.gameObject.SetActive(false);
            Active=null;
        }
        private void OnDestroy(){if(texture!=null){texture.Release();Destroy(texture);}}
        private sealed class Entry
        {
            public string key,visual;
            public Oddment item;
            public Oddment[] look;
            public OddmentPreview preview;
            public Quaternion rotation;
            public bool complete,failed,previewBundle;
        }
        private readonly List<Entry>entries=new();
        private readonly List<Entry>cache=new();
        private WizardAppearance appearance;
        private RenderTexture texture;
        private float aspect;
        private string selected;
        private RawImage image;
        private OddmentPreviewDrag drag;
        private Quaternion? rotation;
        private Action<OddmentPreview> shown;
    }
}
