/*
 * Keeps a disk-backed index of PlayFab Economy catalog rows and the Oddment definitions built from
 * them, and turns store schedules into priced offers. Rows enter through Remember, which calls
 * Accept; Accept sends collection-type rows to AcceptCollection, which sends the bdS kind on to
 * AcceptBundle. Each stage looks up definitions made by the stage before it, so Index feeds plain
 * items first, then outfit collections, then bundles. Refresh copies both dictionaries and
 * restores them if RefreshCore throws; RefreshCore reads stores, fetches referenced rows, forgets
 * rows that vanished, reindexes, prices offers and saves. Resolve serves single ids from memory,
 * from one shared in-flight lookup, or from a short-lived miss cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text.RegularExpressions;
using PlayFab;
using PlayFab.EconomyModels;
using PlayFab.Json;
using UnityEngine;

namespace Torrinex
{
    public sealed class ShopCatalog
    {
        public const string Format="syrinor.mesh.v1";
        readonly string clientVersion,path;
        /// <summary>
        /// Optional injected readers; when null, Read and ReadMany go to the PlayFab Economy API
        /// instead.
        /// </summary>
        readonly Func<string,bool,Task<CatalogItem>> readItem;
        readonly Func<List<string>,Task<List<CatalogItem>>> readItems;
        /// <summary>
        /// Lookup for items shipped with the client; Accept consults it for schema-0 rows, and
        /// Resolve checks it before definitions.
        /// </summary>
        readonly Func<string,Oddment> bundled;
        readonly PlayFabShopSettings settings;
        /// <summary>
        /// definitions is keyed by item id and rows by catalog row Id; rows holds only rows that
        /// Accept took, and that set is what Save writes.
        /// </summary>
        readonly Dictionary<string,Oddment> definitions=new Dictionary<string,Oddment>();
        readonly Dictionary<string,CatalogItem> rows=new Dictionary<string,CatalogItem>();
        /// <summary>
        /// In-flight remote lookups per id, so repeated Resolve calls for one id share a single
        /// request.
        /// </summary>
        readonly Dictionary<string,Task<Oddment>> resolving=new Dictionary<string,Task<Oddment>>();
        /// <summary>
        /// ResolveClock value before which a remote miss for that id is not retried.
        /// </summary>
        readonly Dictionary<string,double> missingUntil=new Dictionary<string,double>();
        public static string Client=>ApplicationVersion(Application.version);
        /// <summary>
        /// Returns null for empty input or input over 100 characters. Without '+' the text is kept
        /// as is; with '+' the part after it must match the caa.eei.bKK() pattern, and only the
        /// part before it is kept, otherwise null.
        /// </summary>
        static string ApplicationVersion(string raw)
        {
            if(string.IsNullOrEmpty(raw)||raw.Length>100)return null;
            var separator=raw.IndexOf('+');
            if(separator<0)return raw;
            return System.Text.RegularExpressions.Regex.IsMatch(raw.Substring(separator+1),caa.eei.bKK())?raw.Substring(0,separator):null;
        }
        /// <summary>
        /// Both strings must parse as System.Version, so a null client version or an unparsable
        /// minClient rejects the content. An undefined component counts as lower, so "1.2" &lt;=
        /// "1.2.0" holds.
        /// </summary>
        bool Released(string raw)
            =>System.Version.TryParse(raw,out var required) &&
              System.Version.TryParse(clientVersion,out var current) &&
              required<=current;
        /// <summary>
        /// Definitions without a shopBundle count as Items; only bundles of the bdS kind count as
        /// Collections.
        /// </summary>
        public Oddment[] Items=>definitions.Values.Where(i=>i.shopBundle?.kind!=caa.eei.bdS()).ToArray();
        public Oddment[] Collections=>definitions.Values.Where(i=>i.shopBundle?.kind==caa.eei.bdS()).ToArray();
        public int Count=>definitions.Count;
        /// <summary>
        /// Raised on every definition add or remove, so a caller can spot a change by comparing
        /// values.
        /// </summary>
        public int Revision{get;private set;}
        /// <summary>
        /// Earliest positive rotatesAt among the stores from the last refresh, or 0 when none gave
        /// one.
        /// </summary>
        public long RotatesAt{get;private set;}
        public ShopCatalog(PlayFabShopSettings settings,string path,Func<string,Oddment> bundled=null,Func<string,bool,Task<CatalogItem>> readItem=null,Func<List<string>,Task<List<CatalogItem>>> readItems=null,string clientVersion=null)
        {this.clientVersion=ApplicationVersion(clientVersion??Application.version);this.settings=settings;this.path=path;this.bundled=bundled;this.readItem=readItem;this.readItems=readItems;
            // Any failure here, whether a missing file, bad JSON or an InvalidDataException from
            // Accept, clears both maps rather than keep a partly built index.
            try{Index(PlayFabSimpleJson.DeserializeObject<List<CatalogItem>>(File.ReadAllText(path)));}
            catch(Exception){definitions.Clear();rows.Clear();}
        }
        /// <summary>
        /// Value of the first alternate id whose type is caa.eei.bXR(), or null when there is none.
        /// </summary>
        public static string Friendly(CatalogItem row)=>row?.AlternateIds?.FirstOrDefault(x=>x.Type==caa.eei.bXR())?.Value;
        /// <summary>
        /// The creator entity's type must match and its Id must equal settings.titleId, ignoring
        /// case.
        /// </summary>
        public bool Trusted(CatalogItem row)=>row?.CreatorEntity?.Type==caa.eei.bKk()&&string.Equals(row.CreatorEntity.Id,settings.titleId,StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns null for rows that do not qualify, which Remember turns into Forget. It throws
        /// InvalidDataException for rows that qualify but are malformed or claim an id another row
        /// already owns.
        /// </summary>
        public Oddment Accept(CatalogItem row)
        {
            if(row?.Type==caa.eei.bKL())return AcceptCollection(row);
            if(!Trusted(row)||row.Type!=caa.eei.bKl()||row.DisplayProperties==null)return null;
            var text=PlayFabSimpleJson.SerializeObject(row.DisplayProperties);
            var property=JsonUtility.FromJson<ShopItemProperties>(text);
            // A schema-0 row only points at a bundled item. Its friendly id must be the bKM()
            // prefix plus that item id, and the bundled object itself gets this row's catalogId.
            if(property!=null&&property.schema==0&&bundled!=null)
            {
                var pointer=JsonUtility.FromJson<BundledItemProperties>(text);
                var item=string.IsNullOrEmpty(pointer?.itemId)?null:bundled(pointer.itemId);
                if(item==null||Friendly(row)!=caa.eei.bKM()+pointer.itemId)return null;
                // An item id already defined by a different row is a conflict, not an overwrite.
                if(definitions.TryGetValue(pointer.itemId,out var existingBundled)&&existingBundled.catalogId!=row.Id)
                    throw new InvalidDataException(caa.eei.bKm());
                item.catalogId=row.Id;definitions[pointer.itemId]=item;Revision++;return item;
            }
            // Two kinds pass here: schema 1 with package format bKN(), or schema 2 with a
            // CollectionAsset package format. Anything else returns null.
            bool package=property!=null&&property.schema==2&&CollectionAsset.IsFormat(property.package?.format);
            if(property==null||property.schema!=1||property.package?.format!=caa.eei.bKN())if(!package)return null;
            // property.package is non-null here, because both accepted kinds read its format.
            if(property.item==null||!Released(property.package.minClient))return null;
            // From this point the row is meant for this client, so bad data throws instead of
            // being skipped. The checks cover the id pattern, friendly id, per-kind item validity,
            // a title of 1 to 120 non-blank characters, an empty background and a null from
            // ContentCache.Validate.
            if(!Regex.IsMatch(property.item.id??caa.eei.E(),caa.eei.bKn())||Friendly(row)!=caa.eei.bKM()+property.item.id||
               !(package?CollectionAsset.ValidItem(property.item):SyrinorAsset.ShopItem(property.item))||
               string.IsNullOrWhiteSpace(property.item.title)||property.item.title.Length>120||
               !string.IsNullOrEmpty(property.item.background)||ContentCache.Validate(property.package)!=null)
                throw new InvalidDataException(caa.eei.bKO());
            if(definitions.TryGetValue(property.item.id,out var existing)&&existing.catalogId!=row.Id)
                throw new InvalidDataException(caa.eei.bKm());
            // Cast placement is never taken from catalog data.
            property.item.castPlacement=null;
            // Only package items may name a bundle item, and its id must match the item id
            // pattern.
            if(!string.IsNullOrEmpty(property.bundleItemId))
            {
                if(!package||!ValidBundleId(property.bundleItemId))throw new InvalidDataException(caa.eei.bKo());
            }
            // These fields are what AcceptCollection and the offer matching in RefreshCore use to
            // link rows and bundles.
            property.item.catalogId=row.Id;property.item.contentPackage=property.package;
            property.item.shopBundleItemId=property.bundleItemId;
            definitions[property.item.id]=property.item;Revision++;return property.item;
        }
        static bool ValidBundleId(string id)=>Regex.IsMatch(id??caa.eei.E(),caa.eei.bKn());
        static ShopItemProperties PropertiesOf(CatalogItem row)
            =>row?.DisplayProperties==null?null
                :JsonUtility.FromJson<ShopItemProperties>(PlayFabSimpleJson.SerializeObject(row.DisplayProperties));
        /// <summary>
        /// Handles schema-2 collection rows: the bdS kind goes to AcceptBundle, and the aaX kind
        /// builds an outfit from member item rows. Anything else returns null.
        /// </summary>
        Oddment AcceptCollection(CatalogItem row)
        {
            if(!Trusted(row)||row.DisplayProperties==null)return null;
            var properties=PropertiesOf(row);var bundle=properties?.bundle;
            if(properties!=null&&properties.schema==2)
            {
                if(bundle?.kind==caa.eei.bdS())return AcceptBundle(row,bundle);
            }
            if(properties?.schema!=2||bundle?.kind!=caa.eei.aaX()||!Released(bundle.minClient))return null;
            // The row must reference exactly one entry per CollectionAsset slot, each with Amount
            // 1, no price options of its own and a distinct Id.
            if(!ValidBundleId(bundle.itemId)||Friendly(row)!=caa.eei.bKM()+bundle.itemId||string.IsNullOrEmpty(row.DisplayVersion)||row.DisplayVersion.Length>40||row.ItemReferences?.Count!=CollectionAsset.Slots.Length||row.ItemReferences.Any(r=>r==null||string.IsNullOrEmpty(r.Id)||r.Amount!=1||r.PriceOptions!=null)||row.ItemReferences.Select(r=>r.Id).Distinct().Count()!=row.ItemReferences.Count)throw new InvalidDataException(caa.eei.bKP());
            // Members are found by catalogId. A missing member returns null rather than throwing,
            // so the row can succeed on a later pass once its items are indexed.
            var referencedItems=row.ItemReferences.Select(r=>definitions.Values.SingleOrDefault(i=>i.catalogId==r.Id)).ToArray();
            if(referencedItems.Any(i=>i==null))return null;
            // Every member must be a valid package item pointing back to this bundle's itemId,
            // cover each slot exactly once, and share one castAsset and one package hash.
            if(referencedItems.Any(i=>!CollectionAsset.ValidItem(i)||i.contentPackage==null||i.shopBundleItemId!=bundle.itemId)||!referencedItems.Select(i=>i.slot).OrderBy(s=>s).SequenceEqual(CollectionAsset.Slots.OrderBy(s=>s))||referencedItems.Select(i=>i.castAsset).Distinct().Count()!=1||referencedItems.Select(i=>i.contentPackage.packageHash).Distinct().Count()!=1)
                throw new InvalidDataException(caa.eei.bKp());
            // The member in slot cH() is the costume; its id must be the outfitItemId the row
            // declares.
            var costume=referencedItems.Single(i=>i.slot==caa.eei.cH());
            if(costume.id!=bundle.outfitItemId)
                throw new InvalidDataException(caa.eei.bKQ());
            // Re-accepting a stored row id may not change its outfit item id or its member set.
            if(rows.TryGetValue(row.Id,out var existingOutfitRow)&&existingOutfitRow.Type==caa.eei.bKL()&&
               (PropertiesOf(existingOutfitRow)?.bundle?.outfitItemId!=bundle.outfitItemId||
                !existingOutfitRow.ItemReferences.Select(r=>r.Id).OrderBy(id=>id).SequenceEqual(row.ItemReferences.Select(r=>r.Id).OrderBy(id=>id))))
                throw new InvalidDataException(caa.eei.bKq());
            // The friendly id must be unique among stored collection rows.
            if(rows.Values.Any(r=>r.Type==caa.eei.bKL()&&Friendly(r)==Friendly(row)&&r.Id!=row.Id))throw new InvalidDataException(caa.eei.bKR());
            // The copy below is stored under the costume's own id, so on a later pass the costume
            // found here may be that copy. Its bundle data must then belong to this row.
            if(costume.shopBundle!=null&&(costume.shopBundle.catalogId!=row.Id||costume.shopBundle.itemId!=bundle.itemId))throw new InvalidDataException(caa.eei.bKR());
            var titles=row.Title;var descriptions=row.Description;
            // Title and description come from the bKr() key; a missing description becomes
            // caa.eei.E(), and the limits are 120 and 2000 characters.
            var title=titles?.GetValueOrDefault(caa.eei.bKr());
            var description=descriptions?.GetValueOrDefault(caa.eei.bKr())??caa.eei.E();
            if(string.IsNullOrWhiteSpace(title)||title.Length>120||description.Length>2000)throw new InvalidDataException(caa.eei.bKS());
            // The JSON round trip gives a separate object, so marking it as a costume leaves the
            // original item object unchanged. The copy then replaces the costume's entry in
            // definitions.
            var copy=JsonUtility.FromJson<Oddment>(JsonUtility.ToJson(costume));
            copy.catalogId=costume.catalogId;copy.contentPackage=costume.contentPackage;copy.shopBundleItemId=costume.shopBundleItemId;copy.title=title;copy.description=description;copy.costume=true;
            // The catalogIds recorded here let Forget drop the outfit when any member row goes
            // away.
            copy.shopBundle=new ShopOutfitBundle{kind=caa.eei.aaX(),itemId=bundle.itemId,catalogId=row.Id,revision=row.DisplayVersion,
                catalogIds=referencedItems.Select(i=>i.catalogId).ToArray(),slots=referencedItems.Select(i=>i.slot).ToArray(),titles=referencedItems.Select(i=>i.title).ToArray()};
            definitions[copy.id]=copy;Revision++;
            return copy;
        }
        /// <summary>
        /// Needs exactly 3 distinct outfit ids and exactly 24 distinct item references, each with
        /// Amount 1 and no price options of its own.
        /// </summary>
        Oddment AcceptBundle(CatalogItem row,ShopBundleProperties bundle)
        {
            if(!Released(bundle.minClient))return null;
            if(!ValidBundleId(bundle.itemId)||Friendly(row)!=caa.eei.bKM()+bundle.itemId||string.IsNullOrEmpty(row.DisplayVersion)||row.DisplayVersion.Length>40||
               bundle.outfitItemIds?.Length!=3||bundle.outfitItemIds.Distinct().Count()!=3||bundle.outfitItemIds.Any(id=>!ValidBundleId(id))||
               row.ItemReferences?.Count!=24||row.ItemReferences.Any(r=>r==null||string.IsNullOrEmpty(r.Id)||r.Amount!=1||r.PriceOptions!=null)||
               row.ItemReferences.Select(r=>r.Id).Distinct().Count()!=24)
                throw new InvalidDataException(caa.eei.bKs());
            // Each outfit id must already be an accepted outfit: slot cH() with an aaX bundle. If
            // any is missing, this returns null so a later pass can retry.
            var memberRows=bundle.outfitItemIds.Select(id=>definitions.GetValueOrDefault(id)).ToArray();
            if(memberRows.Any(i=>i?.slot!=caa.eei.cH()||i.shopBundle?.kind!=caa.eei.aaX()))return null;
            // Example: three outfits of 8 member ids each give 24 ids. All must be distinct and
            // equal, in any order, to the row's references.
            var memberCatalogIds=memberRows.SelectMany(i=>i.shopBundle.catalogIds).ToArray();
            if(memberCatalogIds.Length!=24||memberCatalogIds.Distinct().Count()!=24||
               !memberCatalogIds.OrderBy(id=>id).SequenceEqual(row.ItemReferences.Select(r=>r.Id).OrderBy(id=>id)))
                throw new InvalidDataException(caa.eei.bKT());
            // Because && binds tighter than ||, either condition alone throws: the item id is
            // owned by another row, or another collection row has the same friendly id.
            if(definitions.TryGetValue(bundle.itemId,out var existingOutfit)&&existingOutfit.catalogId!=row.Id||
               rows.Values.Any(r=>r.Type==caa.eei.bKL()&&Friendly(r)==Friendly(row)&&r.Id!=row.Id))
                throw new InvalidDataException(caa.eei.bKt());
            // A stored bundle row may not change its member ids or its outfit ids when accepted
            // again.
            if(rows.TryGetValue(row.Id,out var existingBundleRow)&&
               (!existingBundleRow.ItemReferences.Select(r=>r.Id).OrderBy(id=>id).SequenceEqual(memberCatalogIds.OrderBy(id=>id))||
                !(PropertiesOf(existingBundleRow)?.bundle?.outfitItemIds??Array.Empty<string>()).OrderBy(id=>id).SequenceEqual(bundle.outfitItemIds.OrderBy(id=>id))))
                throw new InvalidDataException(caa.eei.bKU());
            var titles=row.Title;var descriptions=row.Description;
            var title=titles?.GetValueOrDefault(caa.eei.bKr());
            var description=descriptions?.GetValueOrDefault(caa.eei.bKr())??caa.eei.E();
            if(string.IsNullOrWhiteSpace(title)||title.Length>120||description.Length>2000)throw new InvalidDataException(caa.eei.bKu());
            // A new definition with no package of its own, stored under the bundle's item id in
            // slot bKV().
            var outfit=new Oddment{id=bundle.itemId,title=title,description=description,slot=caa.eei.bKV(),catalogId=row.Id,
                shopBundle=new ShopOutfitBundle{kind=caa.eei.bdS(),itemId=bundle.itemId,catalogId=row.Id,revision=row.DisplayVersion,
                    catalogIds=memberCatalogIds,outfitItemIds=bundle.outfitItemIds.ToArray()}};
            definitions[outfit.id]=outfit;Revision++;return outfit;
        }
        /// <summary>
        /// Built fresh on each use from PlayFabAccount.Instance's current settings and context.
        /// </summary>
        PlayFabEconomyInstanceAPI Api=>new PlayFabEconomyInstanceAPI(PlayFabAccount.Instance.Settings,PlayFabAccount.Instance.Context);
        /// <summary>
        /// Reads one row by its Id, or by the bXR() alternate id when friendly is set. One failure
        /// code returns null as "absent"; any other failure propagates.
        /// </summary>
        async Task<CatalogItem> Read(string id,bool friendly=false)
        {
            if(readItem!=null)return await readItem(id,friendly);
            try
            {
                var response=await PlayFabAccount.Call<GetItemResponse>(
                    (ok,fail)=>Api.GetItem(new GetItemRequest{Id=friendly?null:id,AlternateId=friendly?new CatalogAlternateId{Type=caa.eei.bXR(),Value=id}:null},ok,fail),
                    error=>ServiceHealth.PlayFab(error,friendly?id:null));
                return response.Item;
            }
            catch(PlayFabRequestFailure failure)when((int)failure.Code==1047){return null;}
        }
        /// <summary>
        /// No error callback is passed here, unlike Read.
        /// </summary>
        async Task<List<CatalogItem>> ReadMany(List<string> ids)
        {
            if(readItems!=null)return await readItems(ids);
            return (await PlayFabAccount.Call<GetItemsResponse>(
                (ok,fail)=>Api.GetItems(new GetItemsRequest{Ids=ids},ok,fail),null)).Items;
        }
        /// <summary>
        /// Accepted rows are stored and rejected ones forgotten. An exception from Accept
        /// propagates and leaves rows unchanged.
        /// </summary>
        void Remember(CatalogItem row)
        {
            if(row==null)return;
            if(Accept(row)!=null)rows[row.Id]=row;
            else Forget(row.Id);
        }
        // Remove an offer and every bundle entry that depended on it, then re-accept the rows
        // that still hold the affected definitions.
        void Forget(string id)
        {
            rows.Remove(id);
            // Matches the row's own definition, bundles rooted at the row, and bundles that list
            // it as a member. ToArray lets the loop remove entries while it runs.
            foreach(var definition in definitions.Values.Where(i=>i.catalogId==id||i.shopBundle?.catalogId==id||(i.shopBundle?.catalogIds.Contains(id)??false)).ToArray())
            {
                definitions.Remove(definition.id);Revision++;
                // A removed definition owned by another stored row is rebuilt from that row.
                // Forgetting member X of an outfit drops the outfit copy stored under costume C's
                // id; C is still in rows, so Accept(C) restores the plain costume.
                if(definition.catalogId!=id&&rows.TryGetValue(definition.catalogId,out var exact))Accept(exact);
            }
        }
        void Index(IEnumerable<CatalogItem> snapshot)
        {
            var incoming=snapshot.Where(r=>r!=null).ToArray();
            // Every non-bundle definition must exist first.
            foreach(var row in incoming.Where(r=>r.Type!=caa.eei.bKL()))Remember(row);
            // Outfit collections come next, because bundles look them up.
            foreach(var row in incoming.Where(r=>r.Type==caa.eei.bKL()&&PropertiesOf(r)?.bundle?.kind!=caa.eei.bdS()))Remember(row);
            // Bundles come last, after the outfits they reference exist.
            foreach(var row in incoming.Where(r=>r.Type==caa.eei.bKL()&&PropertiesOf(r)?.bundle?.kind==caa.eei.bdS()))Remember(row);
        }
        /// <summary>
        /// Writes a temporary file next to path, then replaces or moves it into place, so readers
        /// never see a half-written file. Only IOException is swallowed.
        /// </summary>
        void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path+caa.eei.aGq(),PlayFabSimpleJson.SerializeObject(rows.Values.ToArray()));
                if(File.Exists(path))File.Replace(path+caa.eei.aGq(),path,null);else File.Move(path+caa.eei.aGq(),path);
            }
            catch(IOException){}
        }
        /// <summary>
        /// The copies are shallow, so restoring them brings back the same objects. Nothing is saved
        /// unless RefreshCore reaches its end.
        /// </summary>
        public async Task<OnlineOddmentOffer[]> Refresh(string[] stores,IEnumerable<string> ownedCatalogIds)
        {
            // If any part of the refresh fails, restore the complete prior snapshot.
            var previousDefinitions=new Dictionary<string,Oddment>(definitions);
            var previousRows=new Dictionary<string,CatalogItem>(rows);
            var previousRotatesAt=RotatesAt;
            var previousRevision=Revision;
            try{return await RefreshCore(stores,ownedCatalogIds);}
            catch{definitions.Clear();foreach(var entry in previousDefinitions)definitions[entry.Key]=entry.Value;
                rows.Clear();foreach(var entry in previousRows)rows[entry.Key]=entry.Value;
                RotatesAt=previousRotatesAt;Revision=previousRevision;throw;}
        }
        async Task<OnlineOddmentOffer[]> RefreshCore(string[] stores,IEnumerable<string> ownedCatalogIds)
        {
            // Owned catalog ids seed the fetch, so owned items stay indexed even when no store
            // lists them.
            var offers=new List<OnlineOddmentOffer>();var discovered=new HashSet<string>(ownedCatalogIds);
            var schedules=new List<CatalogItem>();
            // At most 16 distinct store ids are read. An id without the Cmb() prefix fails the
            // whole refresh.
            foreach(var storeId in (stores??Array.Empty<string>()).Distinct().Take(16))
            {
                if(!storeId.StartsWith(caa.eei.Cmb(),StringComparison.Ordinal))
                    throw new InvalidDataException(caa.eei.CmC());
                var store=await Read(storeId,true);if(store==null)continue;
                // A store that exists but is untrusted, of the wrong type, undated or over 50
                // references also fails the whole refresh.
                if(!Trusted(store)||store.Type!=caa.eei.Cmc()||Friendly(store)!=storeId||!store.StartDate.HasValue||(store.ItemReferences?.Count??0)>50)
                    throw new InvalidDataException(caa.eei.CmD());
                // Hidden stores add neither offers nor references.
                if(store.IsHidden==true)continue;
                schedules.Add(store);
                foreach(var reference in store.ItemReferences??new List<CatalogItemReference>())discovered.Add(reference.Id);
            }
            var incoming=new Dictionary<string,CatalogItem>();var requested=new HashSet<string>();
            var referencedPackages=new HashSet<string>();
            // Fetching repeats until every discovered id has been requested, since fetched bundles
            // can reveal new ids; more than 10000 ids throws.
            while(discovered.Any(id=>!string.IsNullOrEmpty(id)&&!requested.Contains(id)))
            {
                if(discovered.Count>10000)throw new InvalidDataException(caa.eei.Cmd());
                var unresolved=discovered.Where(id=>!string.IsNullOrEmpty(id)&&!requested.Contains(id)).ToArray();
                // Batches of 50 by index: for example, 120 ids give groups 0, 1 and 2 of 50, 50
                // and 20 ids.
                foreach(var part in unresolved.Select((id,n)=>(id,n)).GroupBy(x=>x.n/50))
                {
                    var ids=part.Select(x=>x.id).ToList();
                    foreach(var id in ids)requested.Add(id);
                    // Returned rows that were not asked for in this batch are ignored.
                    foreach(var row in await ReadMany(ids)??new List<CatalogItem>())
                        if(row!=null&&ids.Contains(row.Id))incoming[row.Id]=row;
                }
                foreach(var incomingRow in incoming.Values.ToArray().Where(Trusted))
                {
                    var property=PropertiesOf(incomingRow);
                    // Only bundle rows within size limits expand their references: up to 8 for aaX
                    // and up to 24 for bdS.
                    if(incomingRow.Type==caa.eei.bKL()&&property?.schema==2&&
                       (property.bundle?.kind==caa.eei.aaX()&&(incomingRow.ItemReferences?.Count??0)<=8||
                        property.bundle?.kind==caa.eei.bdS()&&(incomingRow.ItemReferences?.Count??0)<=24))
                        foreach(var reference in incomingRow.ItemReferences??new List<CatalogItemReference>())if(reference!=null)discovered.Add(reference.Id);
                    // A package item naming a bundle triggers one friendly-id read per bundle item
                    // id; referencedPackages prevents repeats.
                    if(incomingRow.Type!=caa.eei.bKl()||property?.schema!=2||
                       !ValidBundleId(property.bundleItemId)||!referencedPackages.Add(property.bundleItemId))continue;
                    var packageRow=await Read(caa.eei.bKM()+property.bundleItemId,true);
                    if(packageRow!=null&&Trusted(packageRow)&&packageRow.Type==caa.eei.bKL()&&Friendly(packageRow)==caa.eei.bKM()+property.bundleItemId)
                    {incoming[packageRow.Id]=packageRow;discovered.Add(packageRow.Id);}
                }
            }
            // Ids that were requested but not returned are forgotten, which is how deleted rows
            // leave the index.
            foreach(var id in requested.Where(id=>!incoming.ContainsKey(id)))Forget(id);
            Index(incoming.Values);
            // Stored bundle rows not fetched this time are accepted again against the new
            // definitions, or forgotten if their members are gone.
            foreach(var row in rows.Values.ToArray().Where(r=>r.Type==caa.eei.bKL()&&!incoming.ContainsKey(r.Id)))
                Remember(row);
            foreach(var schedule in schedules)
                foreach(var reference in schedule.ItemReferences??new List<CatalogItemReference>())
                {
                    // Bundles match on their own row id. Items that belong to a bundle package are
                    // never offered on their own.
                    var item=definitions.Values.FirstOrDefault(i=>i.shopBundle?.catalogId==reference.Id||string.IsNullOrEmpty(i.shopBundleItemId)&&i.catalogId==reference.Id);
                    if(item==null||!rows.TryGetValue(reference.Id,out var exact)||exact.IsHidden==true)continue;
                    // A bundle is skipped if any member row is missing or hidden.
                    if(item.shopBundle?.catalogIds.Any(id=>!rows.TryGetValue(id,out var member)||member.IsHidden==true)==true)continue;
                    var properties=PropertiesOf(exact);
                    var storeProperties=schedule.DisplayProperties==null?null:JsonUtility.FromJson<ShopStoreProperties>(PlayFabSimpleJson.SerializeObject(schedule.DisplayProperties));
                    // A free claim needs the claim kind bYQ(), a direct non-bundle item, a store
                    // end date and no price at the row or the reference.
                    bool freeClaim=storeProperties?.freeItemId==item.id;
                    if(freeClaim)
                    {
                        if(properties?.claim?.kind!=caa.eei.bYQ())continue;
                        if(properties.item?.id!=item.id||item.shopBundle!=null||!string.IsNullOrEmpty(properties.bundleItemId)||!schedule.EndDate.HasValue)continue;
                        if(exact.PriceOptions?.Prices?.Count>0)continue;
                        if(reference.PriceOptions?.Prices?.Count>0)continue;
                    }
                    var prices=new OddmentPrices();
                    // Only prices with a single positive amount in one of the two configured
                    // currencies count, and later options overwrite earlier ones.
                    void ApplyPrices(CatalogPriceOptions options)
                    {
                        foreach(var price in options?.Prices??new List<CatalogPrice>())
                        {
                            if(price.Amounts?.Count!=1)continue;
                            var amount=price.Amounts[0];
                            if(amount.Amount<=0)continue;
                            if(amount.ItemId==settings.sparksItemId)prices.earned=amount.Amount;
                            if(amount.ItemId==settings.paidSparksItemId)prices.paid=amount.Amount;
                        }
                    }
                    ApplyPrices(exact.PriceOptions);
                    // The row's price is taken before the store reference's price. For example, a
                    // row price of 500 earned and a reference price of 300 give regular 500 and a
                    // current price of 300.
                    var regularPrices=new OddmentPrices{earned=prices.earned,paid=prices.paid};
                    ApplyPrices(reference.PriceOptions);
                    // Paid offers need at least one positive price.
                    if(!(freeClaim||prices.earned>0||prices.paid>0))continue;
                    // The offer window is the overlap of the store and row windows; an empty
                    // overlap is skipped.
                    var starts=schedule.StartDate.Value.ToUniversalTime();if(exact.StartDate.HasValue&&exact.StartDate.Value.ToUniversalTime()>starts)starts=exact.StartDate.Value.ToUniversalTime();
                    var endsAt=schedule.EndDate??new DateTime(2099,1,1,0,0,0,DateTimeKind.Utc);
                    var ends=endsAt.ToUniversalTime();if(exact.EndDate.HasValue&&exact.EndDate.Value.ToUniversalTime()<ends)ends=exact.EndDate.Value.ToUniversalTime();
                    if(starts>=ends)continue;
                    // A special applies only to a paid, timed, single-item store without rotation,
                    // and only when ShopSpecial.CatalogMatches agrees; then the regular prices are
                    // exposed.
                    bool special=!freeClaim&&schedule.EndDate.HasValue&&(storeProperties?.rotation?.rotatesAt??0)==0&&schedule.ItemReferences.Count==1&&
                        ShopSpecial.CatalogMatches(storeProperties?.special,item.id,regularPrices,prices,starts);
                    // Times use the tD() format; shopItemId is the bundle's item id when there is
                    // one.
                    offers.Add(new OnlineOddmentOffer{id=item.id,shopItemId=item.shopBundle?.itemId??item.id,offerId=Friendly(schedule),bundleRevision=item.shopBundle?.revision,
                        startsAt=starts.ToString(caa.eei.tD()),endsAt=ends.ToString(caa.eei.tD()),prices=prices,
                        price=prices.earned,regularPrices=special?regularPrices:null,freeClaim=freeClaim});
                }
            // No rotation metadata must remain "unknown", never JSON's default 0 arriving as an instant.
            RotatesAt=schedules.Select(s=>s.DisplayProperties==null?0L:JsonUtility.FromJson<ShopStoreProperties>(
                PlayFabSimpleJson.SerializeObject(s.DisplayProperties))?.rotation?.rotatesAt??0L).Where(t=>t>0).DefaultIfEmpty(0L).Min();
            // Saved only after every step above succeeded.
            Save();
            return offers.ToArray();
        }
        /// <summary>
        /// Ids that fail the pattern return null without any network call. A bundled item takes
        /// precedence over an indexed one, and a recent miss returns null until its window ends.
        /// </summary>
        public Task<Oddment> Resolve(string id)
        {
            if(!Regex.IsMatch(id??caa.eei.E(),caa.eei.bKn()))return Task.FromResult<Oddment>(null);
            var local=bundled?.Invoke(id)??definitions.GetValueOrDefault(id);if(local!=null)return Task.FromResult(local);
            if(missingUntil.TryGetValue(id,out var earliest)&&earliest>ResolveClock)return Task.FromResult<Oddment>(null);
            var existing=resolving.TryGetValue(id,out var known)?known:null;return existing??ResolveRemote(id);
        }
        /// <summary>
        /// Seconds from the test hook if set, otherwise Unity's real time since startup.
        /// </summary>
        double ResolveClock=>ResolveClockForTests?.Invoke()??Time.realtimeSinceStartupAsDouble;
        internal Func<string,Task<CatalogItem>> ResolveReadForTests;
        internal Func<double> ResolveClockForTests;
        /// <summary>
        /// The pending task is registered before the first await, so concurrent Resolve calls for
        /// the same id find and share it.
        /// </summary>
        async Task<Oddment> ResolveRemote(string id)
        {
            var pending=new TaskCompletionSource<Oddment>();resolving[id]=pending.Task;
            try
            {
                var properties=ResolveReadForTests!=null?await ResolveReadForTests(caa.eei.bKM()+id):await Read(caa.eei.bKM()+id,true);
                // The result is whatever definitions holds for the id afterwards, which is null if
                // Accept rejected the row. If Accept throws, the failure reaches every waiter.
                if(properties!=null){Remember(properties);Save();missingUntil.Remove(id);}
                else
                {
                    // Miss responses are cached briefly so a deleted pack cannot trigger one server
                    // round trip on every pack-loading frame.
                    if(missingUntil.Count>=128)missingUntil.Clear();
                    // A miss blocks retries for 600 seconds of ResolveClock.
                    missingUntil[id]=ResolveClock+600d;
                }
                pending.TrySetResult(definitions.GetValueOrDefault(id));
            }
            catch(Exception failure){pending.TrySetException(failure);}
            finally{resolving.Remove(id);}
            return await pending.Task;
        }
    }
}
