/*
 * Turns a recorded match into a time-sorted list of sound cues, then either renders those cues
 * into a 48 kHz stereo float buffer or plays them live through two AudioSources. Build derives
 * jump, land and grab cues from each slot's pose height and held flag, wall and body hits from the
 * report's moments, clock calls by feeding remaining time through MatchClockCue, and a closing
 * finish cue. CinematicCues moves cue times onto an edited shot timeline before mixing, and Pcm16
 * packs a mix as 16-bit samples. ReplayAudioPlayback finds cues with a binary search, so every cue
 * list it is given must be sorted by time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    // Foley for replays and exports. The sounds are the still-arena recordings, levels are the live
    // game's, and the courts are the very mixers used live. Playback and render queue the same events,
    // so torches, fog and volume can be anywhere on the scrub bar without changing the file.
    public static class ReplaySoundtrack
    {
        /// <summary>
        /// GroundBand is the height above a slot's lowest recorded pose that still counts as
        /// standing; a lowest y of 0.9 puts the ground line at 0.98.
        /// </summary>
        const float Effects = 0.32f, GroundBand = 0.08f;
        /// <summary>
        /// Upward speed, in height units per second, that a frame pair must exceed before a takeoff
        /// or a mid-air impulse is heard.
        /// </summary>
        const float JumpSpeed = 2f;
        /// <summary>
        /// AirImpulse is the rise in speed over the previous pair needed for a second jump while
        /// airborne; MinAir is the shortest time in the air, in seconds, that earns a landing
        /// sound, so a flicker across the ground line stays silent.
        /// </summary>
        const float AirImpulse = 3.5f, MinAir = 0.12f;

        /// <summary>
        /// Cue times are on the replay clock, and the list is sorted just before it is returned;
        /// with fewer than two frames the result is empty even when the report holds moments.
        /// </summary>
        public static List<ReplayCue> Build(MatchReplayData data)
        {
            var cues  = new List<ReplayCue>();
            var frames = data.frames;
            if (frames.Count < 2) return cues;

            for (int slot = 0; slot < data.PlayerCount; slot++)
            {
                // Only frames where the slot is active feed the ground estimate, and a slot with
                // no active frame gets no movement or grab cues.
                var alive = frames.Where(f => f.Active(slot)).ToArray();
                if (alive.Length == 0) continue;
                // Every model has its own height, so the ground is recorded with it. A bare threshold
                // mistakes that height for a jump and rejects a broken airborne impulse.
                float ground = alive.Min(f => f.Pose(slot).position.y) + GroundBand;

                // Per-slot state carried from pair to pair: lastAir is the last takeoff time,
                // lastImpulse the last jump cue (starting at -1 so the first never waits), and
                // lastVelocity the previous pair's speed.
                bool grounded = true;
                float lastAir = 0f, lastImpulse = -1f, lastVelocity = 0f;
                for (int i = 1; i < frames.Count; i++)
                {
                    var a = frames[i - 1]; var b = frames[i];
                    float span = b.time - a.time;
                    // A pair that crosses an inactive frame, a round change, a victory change or
                    // non-increasing time is not motion; grounded is resynced from b and the speed
                    // zeroed, so the next pair can't read an impulse against a stale speed, and no
                    // grab cue is taken from it.
                    if (!a.Active(slot) || !b.Active(slot) || a.round != b.round || a.Victory != b.Victory || span <= 0f)
                    {
                        grounded = Pose(b, slot).position.y <= ground; lastVelocity = 0f; continue;
                    }
                    float y = Pose(b, slot).position.y;
                    // Example: y rising from 1.00 to 1.10 across 1/30 s gives 3 units/s, above
                    // JumpSpeed, so a grounded slot that ends above the line plays a jump.
                    float velocity = (y - Pose(a, slot).position.y) / span;
                    bool onGround  = y <= ground;
                    if (grounded && !onGround && velocity > JumpSpeed)
                    {
                        Add(cues, b.time, ReplayCueKind.Jump, slot, 0.144f);
                        lastImpulse = lastAir = b.time;
                    }
                    else if (!grounded && !onGround && velocity > JumpSpeed
                          && velocity - lastVelocity > AirImpulse && b.time - lastImpulse > 0.15f)
                    {
                        Add(cues, b.time, ReplayCueKind.Jump, slot, 0.144f);
                        lastImpulse = b.time;
                    }
                    else if (!grounded && onGround && b.time - lastAir > MinAir)
                        Add(cues, b.time, ReplayCueKind.Land, slot, 0.16f);
                    // Takeoff time is also kept when the rise was too slow for a jump cue, so the
                    // landing after it is still timed from leaving the ground.
                    if (grounded && !onGround) lastAir = b.time;
                    grounded = onGround; lastVelocity = velocity;

                    // Spells cast for both sides during the round.
                    if (a.magicRecorded && b.magicRecorded && Held(a, slot) != Held(b, slot))
                        Add(cues, b.time, Held(b, slot) ? ReplayCueKind.Swing : ReplayCueKind.Unhand, slot, 0.144f);
                }
            }

            // A Goal adds a Hit cue and then, like every other moment, goes through the Wall/Body
            // path below; moments are sorted first so the repeat check compares neighbours in
            // time.
            float lastHit = -1f; int hitPlayer = -1;
            foreach (var m in data.report.moments.OrderBy(m => m.time))
            {
                if (m.kind == MatchMoment.Goal) Add(cues, m.time, ReplayCueKind.Hit, m.player, 0.288f);
                bool bodies = m.kind == MatchMoment.Bump || m.kind == MatchMoment.Save;
                // The skipped moment does not move lastHit: for one player at 2.00, 2.04 and 2.08
                // s, the 2.04 moment is dropped and 2.08 plays, being 0.08 s after 2.00.
                if (m.player == hitPlayer && m.time - lastHit < 0.05f) continue;
                lastHit = m.time; hitPlayer = m.player;
                Add(cues, m.time, bodies ? ReplayCueKind.Body : ReplayCueKind.Wall, m.player, 0.192f);
            }
            var clock = new MatchClockCue();
            // The result of this first Poll is discarded, so the clock is primed with frame 0 and
            // only calls reported from frame 1 onward become cues.
            clock.Poll(frames[0].remaining, frames[0].overtime);
            for (int i = 1; i < frames.Count; i++)
            {
                string call = clock.Poll(frames[i].remaining, frames[i].overtime);
                if (call != null) cues.Add(new ReplayCue { time = frames[i].time, kind = ReplayCueKind.Clock, player = -1, gain = 1f, clock = call });
            }
            if (data.report.complete) Add(cues, data.Duration, ReplayCueKind.Finish, -1, 0.272f);
            // Movement cues per slot, moment cues and clock cues are appended in separate passes;
            // this sort is what Advance's binary search and the mixers' windows rely on.
            cues.Sort((x, y) => x.time.CompareTo(y.time));
            return cues;
        }

        /// <summary>
        /// Level factor for a cue: 1 for cues with no player (-1), 0.8 for every player when
        /// nothing is focused, otherwise 1 for the focused player and 0.55 for the other.
        /// </summary>
        public static float Focus(ReplayCue cue, int focus)
        {
            if (cue.player < 0) return 1f;
            if (focus < 0) return 0.8f;
            return cue.player == focus ? 1f : 0.55f;
        }

        // Queue the same events against the rendered clock so every exported feet/ball/magic
        // transition is audible at its actual frame.
        public static float[] Mix(MatchReplayData data, IReadOnlyList<ReplayCue> cues, CourtAudio court,
                                  float from, float to, int focus)
        {
            // Renders the replay-clock window from `from` up to `to`, with export normalization
            // on.
            return Mix(cues, court, from, to, focus);
        }

        /// <summary>
        /// Each cue inside a shot's replay range is placed at the summed durations of earlier shots
        /// plus the local time where the shot reaches that cue; clock cues are dropped, and a cue
        /// covered by two shots is emitted once per shot.
        /// </summary>
        public static List<ReplayCue> CinematicCues(IReadOnlyList<ReplayCue> cues, ReplayCinematic edit)
        {
            var mapped = new List<ReplayCue>();
            float output = 0f;
            foreach (var shot in edit.shots)
            {
                float from = shot.replayFrom, through = shot.ReplayTime(shot.duration);
                foreach (var source in cues)
                {
                    if (source.time < from || source.time >= through
                        || source.kind == ReplayCueKind.Clock) continue;
                    float low = 0f, high = shot.duration;
                    // The bisection needs ReplayTime to be nondecreasing over the shot; 28
                    // halvings shrink a 10 s shot to about 37 ns, far finer than one 48 kHz
                    // sample.
                    for (int search = 0; search < 28; search++)
                    {
                        float mid = (low + high) / 2f;
                        if (shot.ReplayTime(mid) < source.time) low = mid; else high = mid;
                    }
                    // high is the earliest local time whose replay time reaches the cue, so the
                    // sound lands on or just after the frame that shows it.
                    var cue = source; cue.time = output + high; mapped.Add(cue);
                }
                // Shots are laid end to end on the output clock in list order.
                output += shot.duration;
            }
            mapped.Sort((x, y) => x.time.CompareTo(y.time));
            return mapped;
        }

        public static float[] MixCinematic(MatchReplayData data, IReadOnlyList<ReplayCue> cues,
                                           CourtAudio court, ReplayCinematic edit, int focus,
                                           bool normalizeForExport = true)
        {
            // Renders the whole edit from 0 to its Duration; passing false for normalizeForExport
            // keeps the summed levels as they are.
            return Mix(CinematicCues(cues, edit), court, 0f, edit.Duration, focus, normalizeForExport);
        }

        static float[] Mix(IReadOnlyList<ReplayCue> cues, CourtAudio court, float from, float to, int focus,
                           bool normalizeForExport = true)
        {
            const int rate = 48000;
            // One frame per output sample, interleaved as left/right pairs; 2.5 s gives 120000
            // frames and 240000 floats.
            int length = Mathf.CeilToInt((to - from) * rate);
            var mix = new float[length * 2];
            // Each clip is decoded at most once per call; a failed GetData caches null, so that
            // clip is skipped for every later cue without retrying.
            var samples = new Dictionary<AudioClip, float[]>();
            float[] Samples(AudioClip clip)
            {
                if (clip == null) return null;
                if (samples.TryGetValue(clip, out var decoded)) return decoded;
                decoded = new float[clip.samples * clip.channels];
                if (!clip.GetData(decoded, 0)) decoded = null;
                samples[clip] = decoded; return decoded;
            }
            void Add(AudioClip clip, float[] source, float start, float gain, float pitch)
            {
                if (source == null) return;
                int channels = clip.channels;
                // step is source frames advanced per output frame: a 44100 Hz clip at pitch 1
                // advances 0.91875, and pitch 2 doubles it, making the sound shorter and higher.
                double step = (double)(clip.frequency * pitch) / rate, frames = source.Length / channels;
                // A cue that began before the window starts at output 0 with a positive input
                // offset, so it resumes mid-clip; 0.5 s early at pitch 1 enters 24000 × step
                // frames in.
                int first = Mathf.Max(0, Mathf.FloorToInt((start - from) * rate));
                for (int output = first; output < length; output++)
                {
                    double input = (output - (start - from) * rate) * step;
                    if (input < 0) continue;
                    // The loop ends once the next source frame would be past the end, so the
                    // interpolation never reads outside the clip.
                    int left = (int)input; if (left + 1 >= frames) break; float fraction = (float)(input - left);
                    float value = 0f;
                    for (int c = 0; c < channels; c++)
                        value += Mathf.Lerp(source[left * channels + c], source[(left + 1) * channels + c], fraction);
                    // Channels are averaged to mono before gain, and the same value goes to both
                    // output channels.
                    value *= gain / channels;
                    mix[output * 2] += value; mix[output * 2 + 1] += value;
                }
            }
            // Include cues starting up to three seconds before the window, so a sound already
            // playing at a cut is still present.
            foreach (var cue in cues)
            {
                // Cues that start more than 3 s before the window are dropped entirely, even when
                // their clip would still be sounding at the cut.
                if (cue.time >= to || cue.time < from - 3f) continue;
                var clip = court.ReplayClip(cue);
                Add(clip, Samples(clip), cue.time, court.ReplayLevel(cue, focus), CourtAudio.ReplayPitch(cue));
            }
            float peak = 0f;
            foreach (float value in mix) peak = Mathf.Max(peak, Mathf.Abs(value));
            // Export normalization scales the peak to 0.7 but boosts by at most 4: a peak of 0.1
            // ends at 0.4, and a peak of 1.4 is halved to 0.7.
            float gain = normalizeForExport && peak > 0f ? Mathf.Min(4f, 0.7f / peak) : 1f;
            for (int i = 0; i < mix.Length; i++) mix[i] *= gain;
            return mix;
        }

        /// <summary>
        /// Clamps each float to [-1, 1] and stores it as a little-endian signed 16-bit value,
        /// keeping the interleaved order; -1 becomes -32767.
        /// </summary>
        public static byte[] Pcm16(float[] mix)
        {
            var bytes = new byte[mix.Length * 2];
            for (int i = 0; i < mix.Length; i++)
            {
                short value = (short)Mathf.RoundToInt(Mathf.Clamp(mix[i], -1f, 1f) * 32767f);
                bytes[i * 2] = (byte)value; bytes[i * 2 + 1] = (byte)(value >> 8);
            }
            return bytes;
        }

        static ReplayPose Pose(MatchFrame frame, int slot) => frame.Pose(slot);
        /// <summary>
        /// The per-seat array is used when present and long enough; otherwise slot 0 reads
        /// firstHeld and every other slot reads secondHeld.
        /// </summary>
        static bool Held(MatchFrame frame, int slot)
        {
            if (frame.seats != null && slot < frame.seats.Length) return frame.seats[slot].held;
            return slot == 0 ? frame.firstHeld : frame.secondHeld;
        }

        /// <summary>
        /// Adds a cue with no clock text; clock cues are built inline because they carry the call
        /// string.
        /// </summary>
        static void Add(List<ReplayCue> cues, float time, ReplayCueKind kind, int player, float gain)
        {
            cues.Add(new ReplayCue { time = time, kind = kind, player = player, gain = gain });
        }
    }

    // A replay's own speakers, separate from the menu/court AudioSource pair so scrubbing in the
    // locker room never cuts a sound the round was half way through.
    public sealed class ReplayAudioPlayback
    {
        readonly CourtAudio court;
        IReadOnlyList<ReplayCue> cues;
        /// <summary>
        /// Clock calls get their own source, separate from the effects source; Silence stops both.
        /// </summary>
        readonly AudioSource effects, clock;

        public ReplayAudioPlayback(GameObject host, CourtAudio court, MatchReplayData data)
            : this(host, court, ReplaySoundtrack.Build(data)) { }
        /// <summary>
        /// Adds two non-spatial (spatialBlend 0) AudioSources to the host, which do not play on
        /// awake; every construction adds another pair to that host.
        /// </summary>
        public ReplayAudioPlayback(GameObject host, CourtAudio court, IReadOnlyList<ReplayCue> cues)
        {
            this.court = court; this.cues = cues;
            effects = host.AddComponent<AudioSource>(); effects.playOnAwake = false; effects.spatialBlend = 0f;
            clock = host.AddComponent<AudioSource>(); clock.playOnAwake = false; clock.spatialBlend = 0f;
        }

        public IReadOnlyList<ReplayCue> Cues => cues;
        /// <summary>
        /// Sounds from the old list are stopped before the swap; the replacement must already be
        /// sorted by time.
        /// </summary>
        public void ReplaceCues(IReadOnlyList<ReplayCue> replacement) { Silence(); cues = replacement; }

        /// <summary>
        /// Plays each cue with from &lt; time ≤ to; Tick runs first so mute and volume are current,
        /// and a muted court, a step backward or a zero-length step plays nothing, so seeking back
        /// does not replay old sounds.
        /// </summary>
        public void Advance(float from, float to, int focus = -1)
        {
            Tick(true, from, focus);
            if (court == null || court.Muted || to <= from) return;
            int first = 0, last = cues.Count;
            // Finds the first cue later than `from`: for times [1, 2, 2, 3] and from = 2, first is
            // 3, because cues at exactly `from` were played by the step that ended there.
            while (first < last) { int middle = (first + last) / 2; if (cues[middle].time <= from) first = middle + 1; else last = middle; }
            for (int i = first; i < cues.Count && cues[i].time <= to; i++)
            {
                var clip = court.ReplayClip(cues[i]);
                if (clip == null) continue;
                var speaker = cues[i].kind == ReplayCueKind.Clock ? clock : effects;
                speaker.pitch = CourtAudio.ReplayPitch(cues[i]);
                // PlayOneShot receives the level clamped to 0..1, so a ReplayLevel above 1 plays
                // at full volume.
                speaker.PlayOneShot(clip, Mathf.Clamp01(court.ReplayLevel(cues[i], focus)));
            }
        }

        public void Tick(bool playing, float position, int focus)
        {
            // Pausing stops anything still sounding; with no court both sources are muted and set
            // to zero volume.
            if (!playing) Silence();
            effects.mute = clock.mute = court == null || court.Muted;
            effects.volume = clock.volume = court != null ? 1f : 0f;
        }
        public void Silence() { effects.Stop(); clock.Stop(); }
    }
}
