using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Torrinex
    {
    // What the assistant asks for, as data.
    [Serializable] public sealed class TuningRequest
        {
        public string id;
        public string ruleset;
        public string note;
        public string[] labels;
        public float[] values;
        }

    // The game's answer to one request.
    [Serializable] public sealed class TuningReceipt
        {
        public string id;
        public string time;
        public string ruleset;
        public string note;
        public string error;
        public bool applied;
        public string[] labels;
        public float[] before;
        public float[] after;
        }

    // Testing only. The assistant cannot drive the game directly, so it asks in a file, the game
    // does it, and the answer comes back in another.
    //
    // The request is a single JSON object, replaced whole. Validation is all here and refuses
    // rather than corrects: a rejected request changes nothing.
    public sealed class TuningInbox : MonoBehaviour
        {
        public Courtyard world;

        public const string InboxName = "tuning-inbox.json";
        public const string ReceiptName = "tuning-receipt.json";
        const string PublicFolder = "C:/Users/Public/Games/EmberCourt";

        // Overridable where the default folders are out of reach, such as a headless batch run.
        public static string FolderOverride;

        // Every folder this build could be driven from: the override alone when set, otherwise the
        // public folder in developer builds and the game's own data folder.
        static IEnumerable<string> Folders()
            {
            if (!string.IsNullOrEmpty(FolderOverride)) { yield return FolderOverride; yield break; }
            if (DeveloperFiles.On) yield return PublicFolder;
            yield return Application.persistentDataPath;
            }

        float nextAt;

        void Update()
            {
            if (Time.unscaledTime < nextAt || world == null || world.Physics == null) return;
            nextAt = Time.unscaledTime + 0.5f;
            // A batch run that was never handed a folder polls none.
            if (Application.isBatchMode && string.IsNullOrEmpty(FolderOverride)) return;
            foreach (var folder in Folders())
                try { Poll(folder); }
                catch (Exception e) { Debug.LogWarning("TuningInbox: " + e.Message); }
            }

        // The last modification time seen in each folder, so a request is read once per new version of it.
        readonly Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();

        void Poll(string folder)
            {
            var inbox = Path.Combine(folder, InboxName);
            if (!File.Exists(inbox)) return;
            var stamp = File.GetLastWriteTimeUtc(inbox);
            if (seen.TryGetValue(folder, out var last) && last == stamp) return;
            var text = File.ReadAllText(inbox);
            seen[folder] = stamp;
            var answered = Path.Combine(folder, ReceiptName);
            string answeredId = null;
            try { if (File.Exists(answered)) { var receipt = JsonUtility.FromJson<TuningReceipt>(File.ReadAllText(answered)); if (receipt != null && receipt.applied) answeredId = receipt.id; } }
            catch (Exception) { }
            var reply = Apply(world, text, answeredId);
            if (reply == null) return;
            var file = answered + GameData.Generation;
            File.WriteAllText(file, JsonUtility.ToJson(reply, true));
            // The answer is written beside the receipt first and moved into place once it is whole.
            if (File.Exists(answered)) File.Delete(answered);
            File.Move(file, answered);
            }

        // Validates the whole request, then applies it. Null when the request was already applied.
        public static TuningReceipt Apply(Courtyard world, string json, string answeredId)
            {
            var receipt = new TuningReceipt { time = DateTimeOffset.UtcNow.ToString("o"), ruleset = Ruleset.SchemeOf(world.tuning).ToString() };

            TuningRequest req;
            try { req = JsonUtility.FromJson<TuningRequest>(json); }
            catch (ArgumentException) { req = null; }
            if (req == null || string.IsNullOrEmpty(req.id)) { receipt.id = ""; return Fail(receipt, "request was not valid JSON of the known shape"); }
            // A request is applied once: the tool re-sends a request that has failed, so the same
            // file is routinely seen more than once; a failed one is answered again, an applied one is not.
            if (req.id == answeredId) return null;
            receipt.id = req.id; receipt.note = req.note ?? ""; receipt.labels = req.labels ?? Array.Empty<string>();

            var lab = world.Physics; var n = receipt.labels.Length; var idx = new int[n];
            if (!PlayerAccess.CanTune(world))
                Fail(receipt, "accessibility is assistant-controlled: wait for the player to turn it on, or ask them to");
            // Only the Classic numbers are known. Service numbers use a different clock and bounds.
            else if (Ruleset.SchemeOf(world.tuning) == RuleSchemes.Service)
                Fail(receipt, "labels are Classic ruleset values; this scene is Service");
            else if (!string.Equals(req.ruleset, receipt.ruleset, StringComparison.OrdinalIgnoreCase))
                Fail(receipt, $"request was built for {req.ruleset}; labels are {receipt.ruleset} values");
            else if (n == 0 || req.values == null || req.values.Length != n)
                Fail(receipt, "request needs one value per label");
            else
                for (var i = 0; i < n && receipt.error == null; i++)
                    {
                    // A label exists only with the Freestyle option that owns it, so names are sought
                    // across every option: apply fails rather than renaming the request to its cousin.
                    idx[i] = Array.FindIndex(PhysicsLab.Labels, label => string.Equals(label, receipt.labels[i], StringComparison.OrdinalIgnoreCase));
                    if (idx[i] < 0)
                        for (var j = 0; j < PhysicsLab.Labels.Length; j++)
                            if (string.Equals(PhysicsLab.Label(j, world.tuning.freestyle), receipt.labels[i], StringComparison.OrdinalIgnoreCase)) { idx[i] = j; break; }
                    if (idx[i] < 0) { Fail(receipt, "unknown label: " + receipt.labels[i]); continue; }
                    if (!float.IsFinite(req.values[i])) Fail(receipt, "value is not a number: " + receipt.labels[i]);
                    // Two settings are off limits in a networked session.
                    else if (world.Networked &&
                        (idx[i] == 81 || idx[i] == 83))
                        Fail(receipt, "not in a session: " + receipt.labels[i]);
                    }
            // A rejected request records nothing, so the research log gets no row for an edit that was never made.
            if (receipt.error != null)
                {
                world.Ember.Report("Tuning request failed; no settings changed.");
                return receipt;
                }

            // The same SettingsHistory.Record a screen change makes, so a file-made setting is on
            // the record under the same name and is undoable afterwards.
            SettingsHistory.Record(world, "tuning inbox");
            receipt.before = new float[n]; receipt.after = new float[n];
            for (var i = 0; i < n; i++) receipt.before[i] = lab.Value(idx[i]);
            lab.NextSaveNote = "assistant request: " + (string.IsNullOrEmpty(req.note) ? "" : "— " + req.note);
            // Every value was validated above, so a request cannot half-apply.
            for (var i = 0; i < n; i++) lab.Set(idx[i], req.values[i]);
            for (var i = 0; i < n; i++) receipt.after[i] = lab.Value(idx[i]);
            receipt.applied = true;
            world.Ember.Report("Tuning request: " + n + (n == 1 ? " setting changed." : " settings changed."));
            return receipt;
        }

        static TuningReceipt Fail(TuningReceipt r, string why)
            {
            r.error = why;
            return r;
            }
        }

    // What this run of the game stamps on the files it stages before moving them into place, so two
    // processes writing the same answer never stage into one file.
    public static class GameData
        {
        public static readonly string Generation = ".staged-" + Guid.NewGuid().ToString("N");
        }
    }
