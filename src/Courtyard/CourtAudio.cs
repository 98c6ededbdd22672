using UnityEngine;

namespace Torrinex
{
    /// The court's sound: the music and ambience sources, the mixer levels, and the cues gameplay
    /// raises (a result, an accolade, a lesson's chime, a swell of the music).
    public partial class CourtAudio : MonoBehaviour
    {
        const string MuteKey = "Torrinex.Audio.Muted", EffectsKey = "Torrinex.Audio.Effects", MusicKey = "Torrinex.Audio.Music";
        public Courtyard world;
        AudioSource ambience, music, effects;
        readonly System.Collections.Generic.Dictionary<string, AudioSource> loops = new System.Collections.Generic.Dictionary<string, AudioSource>();
        float swellUntil;

        public bool Muted => PlayerPrefs.GetInt(MuteKey, 0) == 1;
        public float EffectsLevel => PlayerPrefs.GetFloat(EffectsKey, 1f);
        public float MusicLevel => PlayerPrefs.GetFloat(MusicKey, 0.6f);

        void Awake()
        {
            ambience = gameObject.AddComponent<AudioSource>();
            ambience.loop = true;
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            effects = gameObject.AddComponent<AudioSource>();
            ApplyLevels();
        }

        public void ToggleMute() { PlayerPrefs.SetInt(MuteKey, Muted ? 0 : 1); PlayerPrefs.Save(); ApplyLevels(); }
        public void SetEffectsLevel(float level) { PlayerPrefs.SetFloat(EffectsKey, Mathf.Clamp01(level)); PlayerPrefs.Save(); ApplyLevels(); }
        public void SetMusicLevel(float level) { PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(level)); PlayerPrefs.Save(); ApplyLevels(); }

        void ApplyLevels()
        {
            AudioListener.volume = Muted ? 0f : 1f;
            effects.volume = EffectsLevel * Sfx / 100f;
            ambience.volume = EffectsLevel * 0.5f;
            music.volume = MusicLevel * (Time.time < swellUntil ? 1.5f : 1f);
        }

        void Update() { if (swellUntil > 0f && Time.time >= swellUntil) { swellUntil = 0f; ApplyLevels(); } }

        // The mixer page's sliders (percent) and output device.
        const string SfxKey = "Torrinex.Audio.Sfx", SpellKey = "Torrinex.Audio.Spell", DeviceKey = "Torrinex.Audio.Device";
        public float Sfx
        {
            get => PlayerPrefs.GetFloat(SfxKey, 100f);
            set { PlayerPrefs.SetFloat(SfxKey, Mathf.Clamp(value, 0f, 100f)); PlayerPrefs.Save(); ApplyLevels(); }
        }
        public float Spell
        {
            get => PlayerPrefs.GetFloat(SpellKey, 100f);
            set { PlayerPrefs.SetFloat(SpellKey, Mathf.Clamp(value, 0f, 100f)); PlayerPrefs.Save(); ApplyLevels(); }
        }
        static readonly string[] Devices = { "Default", "Speakers", "Headphones" };
        public string Device => Devices[Mathf.Clamp(PlayerPrefs.GetInt(DeviceKey, 0), 0, Devices.Length - 1)];
        public void CycleDevice(bool forward)
        {
            int i = (PlayerPrefs.GetInt(DeviceKey, 0) + (forward ? 1 : Devices.Length - 1)) % Devices.Length;
            PlayerPrefs.SetInt(DeviceKey, i);
            PlayerPrefs.Save();
        }

        // The menu's clicks.
        public void MenuMove() => Play("menu.move", 0.4f);
        public void MenuSelect() => Play("menu.select", 0.6f);
        public void MenuAccept() => Play("menu.accept", 0.7f);
        public void MenuBack() => Play("menu.back", 0.6f);

        public void SwellMusic(float seconds) { swellUntil = Time.time + seconds; ApplyLevels(); }
        public void Result(bool won, bool tutorial = false) => Play(won ? "result.win" : "result.loss", tutorial ? 0.7f : 1f);
        public void Accolade(string kind) => Play("accolade." + kind, 0.8f);
        public void Lesson() => Play("lesson", 0.8f);

        // A looping sound placed in the world under `key` (one per key), at `level` of full.
        public AudioSource AmbientSource(string key) => key != null && loops.TryGetValue(key, out AudioSource source) ? source : null;

        public void SetAmbientLoop(string sound, string key, Vector3 position, float level)
        {
            AudioSource source = AmbientSource(key);
            if (source == null)
            {
                source = new GameObject("Ambient " + key).AddComponent<AudioSource>();
                source.transform.SetParent(transform, false);
                source.loop = true;
                source.spatialBlend = 1f;
                source.clip = Resources.Load<AudioClip>("Sounds/" + sound);
                loops[key] = source;
            }
            source.transform.position = position;
            source.volume = Muted ? 0f : Mathf.Clamp01(level) * EffectsLevel;
            if (source.clip != null && !source.isPlaying && level > 0f) source.Play();
            else if (level <= 0f && source.isPlaying) source.Stop();
        }

        public void ReleaseAmbientLoop(string key)
        {
            AudioSource source = AmbientSource(key);
            if (source == null) return;
            loops.Remove(key);
            Destroy(source.gameObject);
        }

        // A one-shot sound at a point in the world.
        public void PlayEvent(string sound, Vector3 position)
        {
            if (Muted) return;
            AudioClip clip = Resources.Load<AudioClip>("Sounds/" + sound);
            if (clip != null) AudioSource.PlayClipAtPoint(clip, position, EffectsLevel);
        }

        // ---- replays: the sound a replay cue makes, how loud for the seat in focus, and its pitch ----
        public AudioClip ReplayClip(ReplayCue cue) =>
            Resources.Load<AudioClip>("Sounds/" + (cue.kind == ReplayCueKind.Clock && !string.IsNullOrEmpty(cue.clock)
                ? "clock." + cue.clock : "replay." + cue.kind.ToString().ToLowerInvariant()));

        public float ReplayLevel(ReplayCue cue, int focus) =>
            Muted ? 0f : EffectsLevel * Mathf.Max(0f, cue.gain) * ReplaySoundtrack.Focus(cue, focus);

        // Each kind is pitched a little apart so repeated cues stay distinct; a cue's gain nudges it.
        public static float ReplayPitch(ReplayCue cue) => cue.kind switch
        {
            ReplayCueKind.Jump => 1.08f,
            ReplayCueKind.Land => 0.92f,
            ReplayCueKind.Swing => 1.05f + 0.05f * Mathf.Clamp01(cue.gain),
            ReplayCueKind.Hit => 0.95f + 0.1f * Mathf.Clamp01(cue.gain),
            ReplayCueKind.Wall => 0.85f,
            _ => 1f,
        };

        // Plays a catalogued clip once, when it is present.
        void Play(string id, float volume)
        {
            if (Muted) return;
            AudioClip clip = Resources.Load<AudioClip>("Sounds/" + id);
            if (clip != null) effects.PlayOneShot(clip, volume);
        }
    }
}
