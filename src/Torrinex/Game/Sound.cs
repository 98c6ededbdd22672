/*
 * Data types and helpers for tunable sound events: the serialized schema, event profiles, slot
 * revisions and manifests, plus draft-edit diffs. SoundDraftEdits.Compare turns two gain and
 * profile states into per-field SoundLocalEdit records whose values are invariant-culture strings.
 * Value reads a slot's current string for a field, and Apply writes an edit's after value back
 * into a slot revision. SoundEventProfile reads and writes its float fields by name through
 * reflection, so schema field names must match its public float fields. SoundSequence chooses
 * variant indices per selection mode, and SoundSnapshot owns loaded clips, releasing them on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class SoundLocalEdit
    {
        public string slot, field, label, before, after;
        /// <summary>
        /// True when the given value differs from this edit's after string.
        /// </summary>
        public bool Changes(string value) => after != value;

        /// <summary>
        /// Turns a stored string into UI text. Resource maps to one of two labels, and gain becomes
        /// a percent, for example "0.85" gives "85%". Other numbers get up to two decimals plus the
        /// schema unit. Parse throws on non-numeric text, and First throws if the field is not in
        /// the schema.
        /// </summary>
        public string Display(string value)
        {
            if (field == "resource")
                return value == "Bundled"
                    ? "Follow deck" : "Fixed sample";
            if (field == "selection" || field == "rolloff") return value;
            float number = float.Parse(value, CultureInfo.InvariantCulture);
            if (field == "gain") return (number * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
            var unit = SoundLibrary.Events.fields.First(x => x.name == field).unit;
            return number.ToString("0.##", CultureInfo.InvariantCulture) + unit;
        }
    }

    public static class SoundDraftEdits
    {
        /// <summary>
        /// The round-trip format parses back to the same float, so string equality in Compare
        /// tracks real value changes.
        /// </summary>
        public static string Number(float value)
            => value.ToString("R", CultureInfo.InvariantCulture);

        public static List<SoundLocalEdit> Compare(string slot, float beforeGain,
            SoundEventProfile before, float afterGain, SoundEventProfile after,
            bool bundled)
        {
            // Results come in this order: gain, selection, rolloff, each schema field, then
            // resource.
            var result = new List<SoundLocalEdit>();
            Add("gain", "Loudness", Number(beforeGain), Number(afterGain));
            Add("selection", "Song behavior", before.selection, after.selection);
            Add("rolloff", "Distance curve", before.rolloff, after.rolloff);
            foreach (var field in SoundLibrary.Events.fields)
                Add(field.name, field.label, Number(before.Get(field.name)),
                    Number(after.Get(field.name)));
            // A resource edit is added whenever bundled is set. Display shows its before and after
            // values as "Fixed sample" and "Follow deck".
            if (bundled) Add("resource", "Cast from", "Draft sample", "Bundled");
            return result;

            // Records only pairs whose strings differ, tagged with the captured slot id.
            void Add(string name, string label, string a, string b)
            {
                if (a != b) result.Add(new SoundLocalEdit
                    { slot = slot, field = name, label = label, before = a, after = b });
            }
        }

        public static string Value(SoundSlotRevision slot, SoundLocalEdit edit)
        {
            // Falls back to the slot definition's profile when the revision has none. The resource
            // field always reads "Draft sample", matching Compare's before value.
            var profile = slot.profile
                ?? SoundLibrary.Definition(edit.slot).profile;
            return edit.field == "gain" ? Number(slot.gain)
                : edit.field == "selection" ? profile.selection
                : edit.field == "rolloff" ? profile.rolloff
                : edit.field == "resource" ? "Draft sample"
                : Number(profile.Get(edit.field));
        }

        /// <summary>
        /// Selection, rolloff and numeric fields write into slot.profile, so that profile must be
        /// non-null here.
        /// </summary>
        public static void Apply(SoundSlotRevision slot, SoundLocalEdit edit)
        {
            if (edit.field == "gain")
                slot.gain = float.Parse(edit.after, CultureInfo.InvariantCulture);
            else if (edit.field == "selection")
                slot.profile.selection = edit.after;
            else if (edit.field == "rolloff")
                slot.profile.rolloff = edit.after;
            else if (edit.field == "resource")
            {
                // Switching to bundled clears the revision and hash. It then rebuilds the variants
                // from the definition's resources, each labeled with its last path segment, so
                // "a/b/step" gives "step". Null resources give an empty array.
                slot.revision = 0;
                slot.sha256 = "";
                slot.variants = (SoundLibrary.Definition(edit.slot).resources ?? Array.Empty<string>())
                    .Select(r => new SoundRecording { resource = r, label = r.Split('/').Last() })
                    .ToArray();
            }
            else slot.profile.Set(edit.field,
                float.Parse(edit.after, CultureInfo.InvariantCulture));
        }
    }

    public sealed class SoundDraftException : IOException
    {
        public readonly long Status;
        public SoundDraftException(long status, string message) : base(message) => Status = status;
        /// <summary>
        /// Only client-side 4xx errors count as rejected, and timeout 408 and rate-limit 429 are
        /// excluded. For example, 404 is true while 429 and 500 are false.
        /// </summary>
        public bool Rejected => Status >= 400 && Status < 500
            && Status != 408 && Status != 429;
    }

    [Serializable]
    public sealed class SoundProfileField
    {
        public string name, label, group, unit, hint;
        public float min, max, step;
    }

    [Serializable]
    public sealed class SoundEventSchema
    {
        public int schemaVersion, legacyCount, maxOverrides, maxVariants;
        public SoundSlotDefinition[] slots;
        public SoundProfileField[] fields;
        public string[] resources;
    }

    [Serializable]
    public sealed class SoundEventProfile
    {
        public string selection = "shuffle", rolloff = "logarithmic";
        public float doppler, spread, pitchMin = 1f, pitchMax = 1f;
        public float gainMin = 1f, gainMax = 1f, cooldown = 0.04f, maxVoices = 4,
            priority = 128, spatialBlend = 1, minDistance = 3,
            maxDistance = 30, selfGain = 1, otherGain = 1, occlusionGain = 1,
            occlusionLowPass = 22000, attack = 0.08f, release = 0.2f, speedMin = 0,
            speedMax = 20, speedGainMin = 1, speedGainMax = 1,
            speedPitchMin = 1, speedPitchMax = 1, stepDistance = 1.2f, minimumSpeed = .4f;

        /// <summary>
        /// Gain and resource are never tunable here. stepDistance and minimumSpeed are tunable only
        /// on slots whose id ends in "-step".
        /// </summary>
        public static bool IsTunable(string slot, string field)
            => field != "gain" && field != "resource"
                && (slot.EndsWith("-step")
                    || (field != "stepDistance" && field != "minimumSpeed"));

        /// <summary>
        /// Makes a deep copy through a JsonUtility round trip.
        /// </summary>
        public SoundEventProfile Clone()
            => JsonUtility.FromJson<SoundEventProfile>(JsonUtility.ToJson(this));

        /// <summary>
        /// Looks up the public field by name. An unknown name gives a null FieldInfo, and a
        /// non-float field fails the cast.
        /// </summary>
        public float Get(string name) => (float)typeof(SoundEventProfile)
            .GetField(name).GetValue(this);

        public void Set(string name, float value) => typeof(SoundEventProfile)
            .GetField(name).SetValue(this, value);

        public void Validate()
        {
            // Checks each schema field against its bounds and rejects NaN and infinity. maxVoices
            // and priority must also be whole numbers.
            foreach (var field in SoundLibrary.Events.fields)
            {
                var value = Get(field.name);
                if (!float.IsFinite(value) || value < field.min || value > field.max
                    || ((field.name == "maxVoices" || field.name == "priority") && value != Mathf.Round(value)))
                    throw new IOException("Outside its safe range: " + field.label);
            }
            // Pitch and gain ranges may be equal at both ends, but distance and speed ranges must
            // strictly increase. Selection and rolloff must be one of the listed names.
            if (pitchMin > pitchMax || gainMin > gainMax || minDistance >= maxDistance
                || speedMin >= speedMax
                || !new[] { "sequence", "shuffle", "weighted" }.Contains(selection)
                || !new[] { "logarithmic", "linear" }.Contains(rolloff))
                throw new IOException("A sound range is inverted.");
        }

        /// <summary>
        /// Maps speed to 0..1 with clamping; with the defaults 0..20, a speed of 5 gives 0.25.
        /// </summary>
        public float Motion(float speed)
            => Mathf.InverseLerp(speedMin, speedMax, speed);
    }

    public sealed class SoundSequence
    {
        readonly System.Random random;
        int cursor, last = -1;
        string mode;
        int[] bag = Array.Empty<int>();

        public SoundSequence(int seed) => random = new System.Random(seed);

        /// <summary>
        /// Returns -1 when there are no weights and 0 when there is one. A new mode or count resets
        /// the bag and forgets the last pick.
        /// </summary>
        public int Next(string selection, float[] weights)
        {
            int count = weights.Length;
            if (count == 0) return -1;
            if (count == 1) return last = 0;
            if (mode != selection || bag.Length != count)
            {
                mode = selection;
                bag = Enumerable.Range(0, count).ToArray();
                // Setting the cursor to count forces a fresh shuffle on the first shuffle call.
                cursor = count;
                last = -1;
            }
            int index;
            // Steps through indices in order and wraps; after a reset, the first pick is 0.
            if (selection == "sequence") index = (last + 1) % count;
            else if (selection == "shuffle")
            {
                if (cursor >= count)
                {
                    // A Fisher-Yates shuffle of the whole bag.
                    for (int i = count - 1; i > 0; i--)
                    {
                        int swap = random.Next(i + 1);
                        (bag[i], bag[swap]) = (bag[swap], bag[i]);
                    }
                    // Swaps the first two entries when the new bag would start with the previous
                    // pick, so no index repeats across a bag boundary.
                    if (bag[0] == last) (bag[0], bag[1]) = (bag[1], bag[0]);
                    cursor = 0;
                }
                index = bag[cursor++];
            }
            else
            {
                // Skips the last pick, so the same index never repeats. For example, weights [1,3]
                // with no last pick give a total of 4, and a pick of 2.5 becomes 1.5 then -0.5,
                // choosing 1. If rounding leaves pick above zero, the default is the first index
                // that is not last.
                float total = 0;
                for (int i = 0; i < count; i++) if (i != last) total += weights[i];
                double pick = random.NextDouble() * total;
                index = last == 0 ? 1 : 0;
                for (int i = 0; i < count; i++)
                {
                    if (i == last) continue;
                    pick -= weights[i];
                    if (pick <= 0) { index = i; break; }
                }
            }
            return last = index;
        }
    }

    [Serializable]
    public sealed class SoundSlotDefinition
    {
        public string id, label, fallback, bus, group;
        public int sinceSchema;
        public float baseGain;
        public bool loop;
        public SoundEventProfile profile;
        public string[] resources;
    }

    [Serializable]
    public sealed class SoundSlotSchema
    {
        public int schemaVersion;
        public SoundSlotDefinition[] slots;
    }

    [Serializable]
    public class SoundRecording
    {
        public string label;
        public string sha256;
        public string resource;
        public int bytes, channels, sampleRate, frames;
        public float gain = 1, weight = 1;
    }

    [Serializable]
    public sealed class SoundSlotRevision : SoundRecording
    {
        public string id;
        public int revision;
        public SoundEventProfile profile;
        public SoundRecording[] variants;
    }

    [Serializable]
    public sealed class SoundManifest
    {
        public int schemaVersion, version, draftVersion;
        public string publishedAt;
        public SoundSlotRevision[] slots;
    }

    public sealed class SoundSnapshot : IDisposable
    {
        public SoundManifest Manifest;
        public readonly Dictionary<string, AudioClip> Clips = new();
        public void Dispose()
        {
            // Distinct means a clip stored under several keys is released only once.
            foreach (var clip in Clips.Values.Distinct())
                if (clip != null) SoundLibrary.ReleaseClip(clip);
            Clips.Clear();
        }
    }
}
