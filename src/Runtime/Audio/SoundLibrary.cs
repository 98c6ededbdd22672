/*
 * Loads, checks and caches a catalog of sound events and their WAV recordings. Parse checks a JSON
 * manifest against the event schema bundled as the "SoundEvents" text asset. Decode checks each
 * WAV's size, SHA-256 hash and PCM layout against the manifest before it builds an AudioClip.
 * Prepare gets a published or draft manifest through the Fetch delegate, then reuses or downloads
 * each unique recording; for published catalogs it also writes the files and manifest into the
 * directory and deletes WAVs no longer referenced. Cached rebuilds a snapshot from disk, falling
 * back to the previous manifest. Draft requests need a verified admin session whose revision does
 * not change while they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    public sealed class SoundLibrary
    {
        public const string Endpoint="https://api.sound-catalog.example/sounds";
        /// <summary>
        /// MaxFile is 32 MiB (33,554,432 bytes) per recording. MaxManifest limits manifest JSON
        /// length in Parse and the download size in Fetch.
        /// </summary>
        public const int MaxFile=32*1024*1024,MaxManifest=200000;
        /// <summary>
        /// Both fields lazily cache a parse of the same "SoundEvents" asset: schema through the
        /// SoundSlotSchema shape, events through SoundEventSchema.
        /// </summary>
        private static SoundSlotSchema schema;
        private static SoundEventSchema events;
        private readonly string directory;
        /// <summary>
        /// Keeps only slots with sinceSchema of 1 or less; Parse uses this set as the required
        /// slots for schema-1 manifests.
        /// </summary>
        public static SoundSlotDefinition[] LegacySlots=>(schema??=JsonUtility.FromJson<SoundSlotSchema>(Resources.Load<TextAsset>("SoundEvents").text)).slots.Where(d=>d.sinceSchema<=1).ToArray();
        public static SoundEventSchema Events=>events??=JsonUtility.FromJson<SoundEventSchema>(Resources.Load<TextAsset>("SoundEvents").text);
        public static SoundSlotDefinition[] Slots=>Events.slots;
        /// <summary>
        /// Falls back to derived ids shaped "event:name:baseId", where name is lowercase letters
        /// and baseId is a Spell, Creature or Battle slot. For example "event:cast:X", with X a
        /// Spell slot, yields an Interface slot labelled "cast " plus X's label. "event:Cast:X",
        /// two-part ids and a null id return null.
        /// </summary>
        public static SoundSlotDefinition Definition(string id)
        {
            SoundSlotDefinition found=Slots.FirstOrDefault(s=>s.id==id);
            if(found!=null)return found;
            string[]parts=(id??"").Split(':');
            if(parts.Length!=3||parts[0]!="event"||!Regex.IsMatch(parts[1],"^[a-z]+$"))return null;
            SoundSlotDefinition basis=Slots.FirstOrDefault(s=>s.id==parts[2]&&(s.group==SoundSlotGroups.Spell||s.group==SoundSlotGroups.Creature||s.group==SoundSlotGroups.Battle));
            if(basis==null)return null;
            return new SoundSlotDefinition{id=id,sinceSchema=basis.sinceSchema,label=parts[1]+" "+basis.label,group=SoundSlotGroups.Interface,fallback=basis.fallback,bus=basis.bus,baseGain=basis.baseGain,loop=basis.loop,profile=basis.profile,resources=basis.resources};
        }
        /// <summary>
        /// A slot with no variants counts as its own single recording; otherwise only its variants
        /// are yielded and the slot's own source fields are ignored.
        /// </summary>
        public static IEnumerable<SoundRecording> Recordings(SoundSlotRevision slot)=>slot.variants==null||slot.variants.Length==0?new[]{(SoundRecording)slot}:slot.variants;
        /// <summary>
        /// Drops hashless recordings, which are bundled resources, and keeps the first recording
        /// per hash so each WAV is fetched and decoded only once.
        /// </summary>
        public static IEnumerable<SoundRecording> Assets(SoundManifest manifest)=>manifest.slots.SelectMany(Recordings).Where(s=>!string.IsNullOrEmpty(s.sha256)).GroupBy(s=>s.sha256).Select(g=>g.First());
        /// <summary>
        /// Arguments are route, session ticket or null, byte cap and token. ReadManifest and
        /// Prepare fetch only through this field, so assigning it replaces the transport.
        /// </summary>
        public Func<string,string,int,CancellationToken,Task<byte[]>>Fetch=Download;
        public SoundLibrary(string directory){this.directory=directory;}
        /// <summary>
        /// Destroy is deferred and meant for play mode, so DestroyImmediate is used in the editor
        /// outside play mode.
        /// </summary>
        internal static void ReleaseClip(AudioClip clip){if(Application.isPlaying)UnityEngine.Object.Destroy(clip);else UnityEngine.Object.DestroyImmediate(clip);}

        /// <summary>
        /// Lowercase hex without separators, 64 characters, matching the pattern Parse requires and
        /// the file names AssetPath builds.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using(SHA256 hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
        }
        public static SoundManifest Parse(string json)
        {
            if(json==null||json.Length>MaxManifest)throw new IOException("Sound catalog is too large.");
            SoundManifest m=JsonUtility.FromJson<SoundManifest>(json);
            // schemaVersion must lie between 1 and the bundled schema's version.
            if(m==null||m.schemaVersion<1||m.schemaVersion>Events.schemaVersion||m.version<0||m.draftVersion<0||m.slots==null)throw new IOException("Sound catalog schema is incompatible.");
            SoundSlotDefinition[] bundled=m.schemaVersion==1?LegacySlots:Slots.Where(d=>d.sinceSchema<=m.schemaVersion).ToArray();
            // Every bundled slot for the manifest's schema must appear and ids must be distinct.
            // Extra slots, up to maxOverrides, are allowed only from schema 2. With 10 bundled
            // slots and maxOverrides 4, a schema-2 manifest may hold 10 to 14 slots and a schema-1
            // manifest exactly 10.
            if(m.slots.Length<bundled.Length||m.slots.Length>bundled.Length+(m.schemaVersion>=2?Events.maxOverrides:0)||m.slots.Select(s=>s?.id).Distinct().Count()!=m.slots.Length||bundled.Any(d=>!m.slots.Any(s=>s?.id==d.id)))throw new IOException("Sound catalog does not contain the global events.");
            // Totals count each hash once, because repeats are skipped through unique. decoded
            // counts four bytes per float sample.
            long cached=0,decoded=0;Dictionary<string,SoundRecording>unique=new Dictionary<string,SoundRecording>();
            foreach(SoundSlotRevision r in m.slots)
            {
                // Definition also accepts derived event ids, so an extra slot passes only if its
                // id is bundled or derivable.
                SoundSlotDefinition basis=SoundLibrary.Definition(r?.id);
                if(basis==null||basis.sinceSchema>m.schemaVersion||r.revision<0||!float.IsFinite(r.gain)||r.gain<0||r.gain>2||string.IsNullOrEmpty(r.label)||r.label.Length>100)throw new IOException("Sound catalog contains an invalid event.");
                if(r.profile==null)r.profile=basis.profile.Clone();
                r.profile.Validate();
                if(r.variants!=null&&r.variants.Length>Events.maxVariants)throw new IOException("Sound event exposes too many variants.");
                foreach(SoundRecording source in Recordings(r))
                {
                // Both gain values must be finite and within 0 to 2; weight must be within 0.05 to
                // 10.
                if(source==null||!float.IsFinite(source.gain)||source.gain<0||source.gain>2||!float.IsFinite(source.weight)||source.weight<.05f||source.weight>10)throw new IOException("Sound catalog contains an invalid variant gain.");
                if(!string.IsNullOrEmpty(source.resource))
                {
                    // A bundled resource must be listed in the schema and carry no hash, so Assets
                    // never downloads it.
                    if(!Events.resources.Contains(source.resource)||!string.IsNullOrEmpty(source.sha256))throw new IOException("Sound catalog contains an invalid bundled source.");
                }
                if(string.IsNullOrEmpty(source.sha256))
                {
                    // A hashless recording must leave all WAV metadata at zero.
                    if(source.bytes!=0||source.frames!=0||source.channels!=0||source.sampleRate!=0)throw new IOException("Sound event has incomplete source metadata.");
                    continue;
                }
                // 44 bytes is the smallest header Decode accepts. Duration is limited to 180 s on
                // the Music bus and 30 s otherwise; at 48000 Hz, 1,440,001 frames is just over 30
                // s and is rejected outside Music.
                if(!Regex.IsMatch(source.sha256,"^[0-9a-f]{64}$")||source.bytes<44||source.bytes>MaxFile||source.channels<1||source.channels>2||!new[]{22050,24000,44100,48000}.Contains(source.sampleRate)||source.frames<1||source.frames/(double)source.sampleRate>(basis.bus==SoundBuses.Music?180:30))throw new IOException("Sound WAV metadata is out of bounds.");
                SoundRecording previous;
                // A repeated hash must repeat the same metadata, and it adds nothing to the
                // totals.
                if(unique.TryGetValue(source.sha256,out previous))
                {
                    if(previous.bytes!=source.bytes||previous.frames!=source.frames||previous.channels!=source.channels||previous.sampleRate!=source.sampleRate)throw new IOException("Sound WAV hash has conflicting metadata.");
                    continue;
                }
                unique.Add(source.sha256,source);cached+=source.bytes;decoded+=(long)source.frames*source.channels*sizeof(float);
                }
            }
            // Decoded data may reach 128 MiB. A 180 s stereo 48 kHz clip decodes to 180×48000×2×4
            // = 69,120,000 bytes, so two distinct clips like that already exceed the limit.
            if(cached>2L*MaxFile||decoded>4L*MaxFile)throw new IOException("Sound catalog exceeds the size limit.");
            return m;
        }
        public static AudioClip Decode(byte[] b,SoundRecording expected)
        {
            // The bytes must already match the manifest's length and hash. The RIFF size field
            // must equal the file length minus its 8-byte header.
            if(b.Length!=expected.bytes||Hash(b)!=expected.sha256||b.Length<44||Encoding.ASCII.GetString(b,0,4)!="RIFF"||Encoding.ASCII.GetString(b,8,4)!="WAVE"||BitConverter.ToUInt32(b,4)!=b.Length-8)throw new IOException("Sound file is not a valid WAV file.");
            int channels=0,rate=0,dataOffset=-1,dataBytes=0;bool format=false;
            // Walks the chunks after the 12-byte RIFF header; offset is a long so adding a chunk
            // size cannot overflow.
            for(long offset=12;offset<b.Length;)
            {
                if(offset+8>b.Length)throw new IOException("Sound WAV chunks overflow.");
                int o=(int)offset,data=o+8;uint size=BitConverter.ToUInt32(b,o+4);string tag=Encoding.ASCII.GetString(b,o,4);
                if(data+(long)size>b.Length)throw new IOException("Sound WAV chunks overflow.");
                // The fmt chunk must be PCM (tag 1) and 16 bits per sample. Block align must equal
                // channels×2 and byte rate must equal rate×channels×2; for stereo 44100 Hz these
                // are 4 and 176,400. A second fmt chunk is rejected.
                if(tag=="fmt "){if(format||size<16||BitConverter.ToUInt16(b,data)!=1||BitConverter.ToUInt16(b,data+14)!=16)throw new IOException("Sound WAV must be 16-bit PCM.");format=true;channels=BitConverter.ToUInt16(b,data+2);rate=(int)BitConverter.ToUInt32(b,data+4);if(channels!=expected.channels||rate!=expected.sampleRate||BitConverter.ToUInt16(b,data+12)!=channels*2||BitConverter.ToUInt32(b,data+8)!=rate*channels*2)throw new IOException("Sound WAV metadata changed.");}
                // Only the offset of the single data chunk is recorded; later chunks are still
                // walked and bounds-checked.
                if(tag=="data"){if(dataOffset>=0)throw new IOException("Sound WAV has duplicate audio.");dataOffset=data;dataBytes=(int)size;}
                // Chunks are padded to an even length, so an odd size skips one extra byte.
                offset=data+size+(size%2);
                if(offset>b.Length)throw new IOException("Sound WAV chunks overflow.");
            }
            // For example, 1000 stereo frames need exactly 4000 data bytes.
            if(!format||dataOffset<0||dataBytes!=(long)expected.frames*expected.channels*2)throw new IOException("Sound WAV must be 16-bit PCM.");
            // Interleaved 16-bit samples are divided by 32768, giving values from -1 up to
            // 32767/32768.
            float[]samples=new float[dataBytes/2];for(int i=0;i<samples.Length;i++)samples[i]=BitConverter.ToInt16(b,dataOffset+i*2)/32768f;
            AudioClip clip=AudioClip.Create(expected.label??"Sound",expected.frames,channels,rate,false);
            // The clip is released before throwing so a failed decode does not leave a clip
            // behind.
            if(!clip.SetData(samples,0)){SoundLibrary.ReleaseClip(clip);throw new IOException("Unable to decode sound WAV.");}
            return clip;
        }
        /// <summary>
        /// Recordings are stored under their hash, so identical audio shared by several slots has
        /// one file.
        /// </summary>
        private string AssetPath(string h)=>Path.Combine(directory,h+".wav");
        /// <summary>
        /// Tries manifest.json, then previous-manifest.json. Any failure disposes the partial
        /// snapshot and moves on to the next file; null means neither loaded.
        /// </summary>
        public SoundSnapshot Cached()
        {
            foreach(var file in new[]{"manifest.json","previous-manifest.json"})
            {
                SoundSnapshot s=null;
                try
                {
                    string p=Path.Combine(directory,file);if(!File.Exists(p)||new FileInfo(p).Length>200000)continue;
                    s=new SoundSnapshot{Manifest=Parse(File.ReadAllText(p))};
                    foreach(SoundRecording r in Assets(s.Manifest))
                    {
                        // The size is checked before the file is read; Decode still verifies the
                        // hash.
                        if(new FileInfo(AssetPath(r.sha256)).Length!=r.bytes)throw new IOException("Cached sound file size changed.");
                        s.Clips.Add(r.sha256,Decode(File.ReadAllBytes(AssetPath(r.sha256)),r));
                    }
                    return s;
                }
                catch(Exception){s?.Dispose();}
            }
            return null;
        }
        public async Task<SoundManifest> ReadManifest(bool draft,CancellationToken cancellation)
        {
            // The account revision is captured before the fetch so the draft check afterwards can
            // detect a session change.
            int revision=PlayFabAccount.Instance.Revision;if(draft&&!PlayFabAccount.Instance.VerifiedAdmin)throw new IOException("Admin permissions were unavailable.");
            string ticket=draft?PlayFabAccount.Instance.Context.ClientSessionTicket:null;
            Encoding encoding=Encoding.UTF8;
            // A draft passes the session ticket, which makes Download send a POST.
            var bytes=await Fetch(draft?"drafts/current":"catalogs/current",ticket,MaxManifest,cancellation);
            var manifest=SoundLibrary.Parse(encoding.GetString(bytes));
            if(draft&&(revision!=PlayFabAccount.Instance.Revision||!PlayFabAccount.Instance.VerifiedAdmin))throw new IOException("Session permissions changed during sound update.");
            return manifest;
        }
        public async Task<SoundSnapshot> Prepare(bool draft,CancellationToken cancellation)
        {
            using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
            // The linked source cancels on either the caller's token or a two-minute overall
            // limit.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));CancellationToken token=timeout.Token;
            int revision=PlayFabAccount.Instance.Revision;string ticket=null;
            if(draft){if(!PlayFabAccount.Instance.VerifiedAdmin)throw new IOException("Admin permissions were unavailable.");ticket=PlayFabAccount.Instance.Context.ClientSessionTicket;}
            Encoding encoding=Encoding.UTF8;
            var bytes=await Fetch(draft?"drafts/current":"catalogs/current",ticket,MaxManifest,token);
            string manifest=encoding.GetString(bytes);
            var snapshot=new SoundSnapshot{Manifest=SoundLibrary.Parse(manifest)};
            var created=new List<string>();
            try
            {
                Directory.CreateDirectory(directory);
                foreach(SoundRecording r in Assets(snapshot.Manifest))
                {
                    token.ThrowIfCancellationRequested();
                    byte[] data=null;
                    string path=AssetPath(r.sha256);
                    // A cached file is reused only if both its size and hash match; otherwise the
                    // download is capped at the expected byte count.
                    if(File.Exists(path)&&new FileInfo(path).Length==r.bytes)
                    {
                        data=File.ReadAllBytes(path);
                        if(Hash(data)!=r.sha256)data=null;
                    }
                    data??=await Fetch("media/"+r.sha256,null,r.bytes,token);
                    snapshot.Clips.Add(r.sha256,Decode(data,r));
                    // Draft recordings are never written, so previewing a draft leaves the
                    // published cache untouched.
                    if(!draft)
                    {
                        var replace=File.Exists(path);
                        WriteFile(path,data);
                        // Only newly created files are tracked for rollback; replaced files keep
                        // the verified bytes their hash names promise.
                        if(!replace)created.Add(path);
                    }
                }
                token.ThrowIfCancellationRequested();
                // Checked after all downloads, so a draft snapshot is returned only if the same
                // admin session held throughout.
                if(draft&&(revision!=PlayFabAccount.Instance.Revision||!PlayFabAccount.Instance.VerifiedAdmin))throw new IOException("Session permissions changed during draft sound preview.");
                if(!draft)
                {
                    string published=Path.Combine(directory,"manifest.json"),backup=Path.Combine(directory,"previous-manifest.json");
                    // A different published manifest is backed up only if it still parses. Errors
                    // here are ignored so an unreadable old manifest cannot block publishing.
                    try{if(File.Exists(published)&&new FileInfo(published).Length<=200000&&File.ReadAllText(published)!=manifest){SoundLibrary.Parse(File.ReadAllText(published));WriteFile(backup,File.ReadAllBytes(published));}}catch(Exception){}
                    WriteFile(published,Encoding.UTF8.GetBytes(manifest));
                    // Runs after the new manifest is written, so the new and backup manifests
                    // together decide what is kept.
                    RemoveUnusedAssets(snapshot.Manifest);
                }
                return snapshot;
            }
            catch
            {
                // Disposes the partial snapshot and deletes the files this call created before
                // rethrowing.
                snapshot.Dispose();
                foreach(string path in created)
                try{File.Delete(path);}catch(IOException){}
                throw;
            }
            }
        }
        /// <summary>
        /// Keeps the hashes of both the current and backup manifests so Cached's fallback can still
        /// load. If the backup fails to parse, nothing is deleted; any other error stops the sweep
        /// where it is.
        /// </summary>
        private void RemoveUnusedAssets(SoundManifest manifest)
        {
            try
            {
                HashSet<string> keep=new HashSet<string>(Assets(manifest).Select(s=>s.sha256));
                string backup=Path.Combine(directory,"previous-manifest.json");
                if(File.Exists(backup))foreach(SoundRecording r in Assets(Parse(File.ReadAllText(backup))))keep.Add(r.sha256);
                foreach(string file in Directory.GetFiles(directory,"*.wav"))
                    if(!keep.Contains(Path.GetFileNameWithoutExtension(file)))File.Delete(file);
            }
            catch(Exception){}
        }
        /// <summary>
        /// Writes to a uniquely named file beside the target, then replaces or moves it into place
        /// so the target is not left half-written. The temporary name ends in ".wav" and is not a
        /// hash, so RemoveUnusedAssets deletes any that remain.
        /// </summary>
        private static void WriteFile(string p,byte[] d)
        {
            string temporary=p+".tmp."+Guid.NewGuid().ToString("N")+".wav";
            try
            {
                File.WriteAllBytes(temporary,d);
                if(File.Exists(p))File.Replace(temporary,p,null);else File.Move(temporary,p);
            }
            finally
            {
                // Removes the temporary file when the move or replace failed.
                if(File.Exists(temporary))File.Delete(temporary);
            }
        }
        /// <summary>
        /// Non-media routes carry the bundled schemaVersion as a query parameter. A ticket switches
        /// the request to a POST with an empty JSON body and the ticket in a header. Each request
        /// also has a 25-second timeout of its own.
        /// </summary>
        private static async Task<byte[]> Download(string route,string ticket,int max,CancellationToken token)
        {
            using UnityEngine.Networking.UnityWebRequest request=new UnityEngine.Networking.UnityWebRequest(Endpoint+"/"+route+(route.StartsWith("media/")?"":"?schemaVersion="+Events.schemaVersion),ticket==null?"GET":"POST");
            request.downloadHandler=new UnityEngine.Networking.DownloadHandlerBuffer();request.timeout=25;
            if(ticket!=null){request.uploadHandler=new UnityEngine.Networking.UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));request.SetRequestHeader("Content-Type","application/json");request.SetRequestHeader("X-Torrinex-Authorization",ticket);}
            // Cancelling the token aborts the request in flight.
            using var registration=token.Register(request.Abort);
            var operation=request.SendWebRequest();
            // Polls between yields and aborts once downloaded bytes pass the cap.
            while(!operation.isDone){token.ThrowIfCancellationRequested();if(request.downloadedBytes>(ulong)max){request.Abort();throw new IOException("Sound download exceeded its size limit.");}await Task.Yield();}
            token.ThrowIfCancellationRequested();if(request.result!=UnityEngine.Networking.UnityWebRequest.Result.Success)throw new IOException("Sound download failed.");
            // Checked again after completion, because the last data can arrive between polls.
            if(request.downloadedBytes>(ulong)max)throw new IOException("Sound download exceeded its size limit.");
            return request.downloadHandler.data;
        }
    }
}
