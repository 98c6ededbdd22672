// Stand-in for the Unity engine's audio (UnityEngine.AudioSource, AudioClip, AudioListener, AudioSettings and enums):
// no sound is played; clips really store their samples (Create, SetData, GetData), and sources keep their settings and
// report playing while a non-looping clip would still be sounding.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed partial class AudioClip : AudioResource
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        float[] data = Array.Empty<float>();
        int channelCount = 1, sampleCount, rate = 44100;
        PCMReaderCallback reader;
        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            var clip = new AudioClip { name = name ?? "", channelCount = channels, sampleCount = lengthSamples, rate = frequency, data = new float[(long)lengthSamples * channels], reader = pcmreadercallback };
            Engine.Register(clip);
            if (pcmreadercallback != null) { try { pcmreadercallback(clip.data); } catch (Exception e) { Debug.LogException(e); } }
            return clip;
        }
        internal override Object CloneObject() { var c = (AudioClip)base.CloneObject(); c.data = (float[])data.Clone(); return c; }
        public int channels => channelCount;
        public int samples => sampleCount;
        public int frequency => rate;
        public float length => rate > 0 ? (float)sampleCount / rate : 0f;
        public bool ambisonic => false;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        /// <summary>Copies interleaved samples starting at the given sample frame (wrapping round as Unity does).</summary>
        public bool GetData(float[] output, int offsetSamples)
        {
            if (output == null || data.Length == 0) return false;
            long start = (long)offsetSamples * channelCount;
            for (int i = 0; i < output.Length; i++) output[i] = data[(start + i) % data.Length];
            return true;
        }
        public bool GetData(Span<float> output, int offsetSamples)
        {
            if (data.Length == 0) return false;
            long start = (long)offsetSamples * channelCount;
            for (int i = 0; i < output.Length; i++) output[i] = data[(start + i) % data.Length];
            return true;
        }
        public bool SetData(float[] input, int offsetSamples) => SetData((ReadOnlySpan<float>)input, offsetSamples);
        public bool SetData(ReadOnlySpan<float> input, int offsetSamples)
        {
            if (data.Length == 0 || offsetSamples < 0 || offsetSamples >= sampleCount) { Debug.LogError("AudioClip.SetData: offset out of range"); return false; }
            long start = (long)offsetSamples * channelCount;
            for (int i = 0; i < input.Length; i++) data[(start + i) % data.Length] = input[i];
            return true;
        }
    }

    public partial class AudioBehaviour : Behaviour { }

    public partial class AudioSource : AudioBehaviour
    {
        bool playing, paused;
        double startedAt;
        float pausedTime;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioResource resource { get => clip; set => clip = value as AudioClip; }

        double Now => Time.unscaledTimeAsDouble;
        float Elapsed => paused ? pausedTime : (float)((Now - startedAt) * Mathf.Abs(pitch));
        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return false;
                if (loop || clip == null) return clip != null && playing;
                return Elapsed < clip.length;
            }
        }
        public bool isVirtual => false;
        public float time
        {
            get => clip == null || !playing ? 0f : loop && clip.length > 0 ? Elapsed % clip.length : Mathf.Min(Elapsed, clip.length);
            set { startedAt = Now - value / Mathf.Max(1e-6f, Mathf.Abs(pitch)); if (paused) pausedTime = value; }
        }
        public int timeSamples { get => clip == null ? 0 : (int)(time * clip.frequency); set => time = clip == null ? 0 : (float)value / clip.frequency; }
        public void Play() { playing = clip != null; paused = false; startedAt = Now; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); startedAt = Now + delay; }
        public void PlayScheduled(double time) => Play();
        public void SetScheduledStartTime(double time) { }
        public void SetScheduledEndTime(double time) { }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing && !paused) { pausedTime = Elapsed; paused = true; } }
        public void UnPause() { if (paused) { paused = false; startedAt = Now - pausedTime / Mathf.Max(1e-6f, Mathf.Abs(pitch)); } }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => AnimationCurve.Linear(0f, 1f, 1f, 0f);
    }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public partial class AudioResource : Object { }

    public partial class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public static class AudioSettings
    {
        public struct AudioConfiguration { public AudioSpeakerMode speakerMode; public int dspBufferSize; public int sampleRate; public int numRealVoices; public int numVirtualVoices; }
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        static AudioConfiguration config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
        public static int outputSampleRate => config.sampleRate;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode speakerMode { get => config.speakerMode; set => config.speakerMode = value; }
        public static AudioConfiguration GetConfiguration() => config;
        public static bool Reset(AudioConfiguration configuration) { config = configuration; OnAudioConfigurationChanged?.Invoke(false); return true; }
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = config.dspBufferSize; numBuffers = 4; }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        readonly System.Collections.Generic.Dictionary<string, float> values = new System.Collections.Generic.Dictionary<string, float>();
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => values.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Array.Empty<AudioMixerGroup>();
    }
    public partial class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}
