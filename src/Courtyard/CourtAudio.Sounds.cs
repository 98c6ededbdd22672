using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// The admin sound editor's side of the court's sound: the mix in play (the published catalogue or the
    /// draft), the local tests made on it (loudness, playback source, profile), the audition voice, and the
    /// review and publishing of those tests to the draft.
    public partial class CourtAudio
    {
        SoundLibrary library;
        SoundSnapshot mix;
        SoundManifest review;
        AudioSource audition;
        readonly Dictionary<string, float> testGains = new Dictionary<string, float>();
        readonly Dictionary<string, SoundEventProfile> testProfiles = new Dictionary<string, SoundEventProfile>();
        readonly HashSet<string> testBundled = new HashSet<string>();

        SoundLibrary Library => library ??= new SoundLibrary(Path.Combine(Application.persistentDataPath, "Sounds"));

        public string SoundsStatus { get; private set; } = "Bundled sounds";
        public bool SoundsBusy { get; private set; }
        // A publish was asked for and has not gone through yet (it is retried by the next publish).
        public bool SoundSavePending { get; private set; }
        public string SoundMixName => mix?.Manifest == null ? "Bundled sounds"
            : (mix.Manifest.draftVersion > 0 ? "Draft " + mix.Manifest.draftVersion : "Published " + mix.Manifest.version);
        public bool SoundReviewReady => review != null;
        public int SoundReviewVersion => review?.draftVersion ?? 0;

        // The audition rig: where the test voice stands from the listener, how fast it moves, and whose it is.
        public float AuditionDistance { get; set; } = 8f;
        public float AuditionAngle { get; set; }
        public float AuditionSpeed { get; set; }
        public bool AuditionOther { get; set; }

        // The clips the match's cast callouts speak with, by sound slot.
        public Dictionary<string, AudioClip> Cast => SoundEvents.ToDictionary(slot => slot.id, slot => Clip(slot.id));

        public IEnumerable<SoundSlotDefinition> SoundEvents => SoundLibrary.Slots;
        public SoundSlotRevision Revision(string slot) => mix?.Manifest?.slots?.FirstOrDefault(s => s.id == slot);
        public SoundRecording[] Variations(string slot) =>
            Revision(slot) is SoundSlotRevision revision ? SoundLibrary.Recordings(revision).ToArray() : Array.Empty<SoundRecording>();

        public AudioClip Clip(string slot)
        {
            SoundSlotRevision revision = Revision(slot);
            if (revision != null && !UsingBundled(slot))
                foreach (SoundRecording r in SoundLibrary.Recordings(revision))
                    if (!string.IsNullOrEmpty(r.sha256) && mix.Clips.TryGetValue(r.sha256, out AudioClip clip) && clip != null) return clip;
            SoundSlotDefinition definition = SoundLibrary.Definition(slot);
            string resource = definition?.resources?.FirstOrDefault() ?? definition?.fallback;
            return string.IsNullOrEmpty(resource) ? null : Resources.Load<AudioClip>(resource);
        }

        float SavedGain(string slot) => Revision(slot)?.gain ?? SoundLibrary.Definition(slot)?.baseGain ?? 1f;
        SoundEventProfile SavedProfile(string slot) => Revision(slot)?.profile ?? SoundLibrary.Definition(slot)?.profile ?? new SoundEventProfile();

        public float Gain(string slot) => testGains.TryGetValue(slot, out float gain) ? gain : SavedGain(slot);
        public void TestLevel(string slot, float gain) { testGains[slot] = Mathf.Clamp(gain, 0f, 2f); if (audition != null) audition.volume = AuditionVolume(slot); }
        public bool UsingBundled(string slot) => testBundled.Contains(slot);
        public void TestBundled(string slot, bool bundled) { if (bundled) testBundled.Add(slot); else testBundled.Remove(slot); }
        public SoundEventProfile Profile(string slot) => testProfiles.TryGetValue(slot, out var profile) ? profile : SavedProfile(slot);
        public void TestProfile(string slot, SoundEventProfile profile) { profile.Validate(); testProfiles[slot] = profile; }

        public void ResetSoundTests()
        {
            testGains.Clear(); testProfiles.Clear(); testBundled.Clear();
            StopAudition();
        }

        // Every test that differs from the mix in play, field by field.
        public List<SoundLocalEdit> LocalSoundEdits =>
            testGains.Keys.Concat(testProfiles.Keys).Concat(testBundled).Distinct()
                .SelectMany(slot => SoundDraftEdits.Compare(slot, SavedGain(slot), SavedProfile(slot), Gain(slot), Profile(slot), UsingBundled(slot)))
                .ToList();

        // The value the draft holds now for an edited field (it may have been committed by someone else since).
        public string SoundSavedValue(SoundLocalEdit edit)
        {
            SoundSlotRevision slot = review?.slots?.FirstOrDefault(s => s.id == edit.slot);
            return slot == null ? edit.before : SoundDraftEdits.Value(slot, edit);
        }

        public int SoundDraftConflictCount => review == null ? 0
            : LocalSoundEdits.Count(e => SoundSavedValue(e) != e.before && SoundSavedValue(e) != e.after);

        float AuditionVolume(string slot) => Muted ? 0f : EffectsLevel * Gain(slot) * (AuditionOther ? Profile(slot).otherGain : Profile(slot).selfGain);

        public void Audition(string slot)
        {
            AudioClip clip = Clip(slot);
            if (clip == null) return;
            if (audition == null)
            {
                audition = new GameObject("Sound audition").AddComponent<AudioSource>();
                audition.transform.SetParent(transform, false);
            }
            SoundEventProfile profile = Profile(slot);
            Transform listener = Camera.main != null ? Camera.main.transform : transform;
            audition.transform.position = listener.position + Quaternion.Euler(0f, AuditionAngle, 0f) * listener.forward * AuditionDistance;
            audition.spatialBlend = profile.spatialBlend;
            audition.minDistance = profile.minDistance;
            audition.maxDistance = profile.maxDistance;
            audition.dopplerLevel = profile.doppler;
            audition.spread = profile.spread;
            audition.priority = Mathf.RoundToInt(profile.priority);
            audition.rolloffMode = profile.rolloff == "linear" ? AudioRolloffMode.Linear : AudioRolloffMode.Logarithmic;
            float motion = profile.Motion(AuditionSpeed);
            audition.pitch = Mathf.Lerp(profile.pitchMin, profile.pitchMax, UnityEngine.Random.value) * Mathf.Lerp(profile.speedPitchMin, profile.speedPitchMax, motion);
            audition.volume = AuditionVolume(slot) * Mathf.Lerp(profile.gainMin, profile.gainMax, UnityEngine.Random.value)
                * Mathf.Lerp(profile.speedGainMin, profile.speedGainMax, motion);
            audition.clip = clip;
            audition.loop = SoundLibrary.Definition(slot)?.loop ?? false;
            audition.Play();
        }

        public void StopAudition() { if (audition != null) audition.Stop(); }

        public void RewardTick() => Play("reward.tick", 0.5f);

        // Loads the published catalogue or the draft into play; `resetTests` drops the local tests with it.
        public async Task ReloadSounds(bool draft, bool resetTests)
        {
            if (SoundsBusy) return;
            SoundsBusy = true;
            SoundsStatus = draft ? "Loading the draft…" : "Loading the published sounds…";
            try
            {
                SoundSnapshot loaded = await Library.Prepare(draft, CancellationToken.None);
                mix?.Dispose();
                mix = loaded;
                if (draft) review = loaded.Manifest;
                if (resetTests) ResetSoundTests();
                SoundsStatus = SoundMixName + " loaded";
            }
            catch (Exception error) { SoundsStatus = "Sounds unavailable: " + error.Message; }
            finally { SoundsBusy = false; }
        }

        public Task LoadSoundMix(bool draft) => ReloadSounds(draft, false);

        // Reads the draft as it stands now, to compare the local tests with.
        public async Task RefreshSoundReview()
        {
            if (SoundsBusy) return;
            SoundsBusy = true;
            SoundsStatus = "Checking the draft…";
            try
            {
                review = await Library.ReadManifest(true, CancellationToken.None);
                SoundsStatus = "Draft " + review.draftVersion + " checked";
            }
            catch (Exception error) { review = null; SoundsStatus = "Draft unavailable: " + error.Message; }
            finally { SoundsBusy = false; }
        }

        public Task ReviewSoundDraft() => RefreshSoundReview();
        public Task SaveAllSoundDraft() => PublishSound(null);

        // Puts the local tests (of one slot, or all of them) on the draft, over the draft as it stands now.
        public async Task PublishSound(string slot)
        {
            if (SoundsBusy || !PlayerAccess.IsAdmin) return;
            SoundSavePending = true;
            await RefreshSoundReview();
            if (review == null) return;
            SoundsBusy = true;
            SoundsStatus = "Publishing to the draft…";
            try
            {
                List<SoundLocalEdit> edits = LocalSoundEdits.Where(e => (slot == null || e.slot == slot) && review.slots.Any(s => s.id == e.slot)).ToList();
                foreach (SoundLocalEdit edit in edits)
                {
                    SoundSlotRevision target = review.slots.FirstOrDefault(s => s.id == edit.slot);
                    if (target == null) continue;
                    target.profile ??= SavedProfile(edit.slot).Clone();
                    SoundDraftEdits.Apply(target, edit);
                }
                await SendDraft(JsonUtility.ToJson(review));
                foreach (string done in edits.Select(e => e.slot).Distinct())
                {
                    testGains.Remove(done); testProfiles.Remove(done); testBundled.Remove(done);
                }
                SoundSavePending = false;
                SoundsStatus = edits.Count + " changes published to the draft";
            }
            catch (SoundDraftException error) when (error.Rejected) { SoundSavePending = false; SoundsStatus = "The draft refused the changes: " + error.Message; }
            catch (Exception error) { SoundsStatus = "Publishing failed (retry): " + error.Message; }
            finally { SoundsBusy = false; }
        }

        static async Task SendDraft(string manifest)
        {
            using var request = new UnityEngine.Networking.UnityWebRequest(SoundLibrary.Endpoint + "/drafts/current?schemaVersion=" + SoundLibrary.Events.schemaVersion, "PUT");
            request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(Encoding.UTF8.GetBytes(manifest));
            request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader(caa.eei.xz(), PlayFabAccount.Instance.Context.ClientSessionTicket);
            request.timeout = 25;
            var operation = request.SendWebRequest();
            while (!operation.isDone) await Task.Yield();
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                throw new SoundDraftException(request.responseCode, request.error ?? "Sound draft save failed.");
        }
    }
}
