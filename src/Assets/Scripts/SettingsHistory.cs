using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
	// The physics numbers, camera settings and control bindings a character was running with.
	[Serializable]
	public class SettingsSnapshot
	{
		public string id;
		public string time;
		public string note;
		public string account; // PlayFab player this was saved under; empty when nobody was
		public string scheme;       // the scheme the physics numbers belong to
		public string physics;      // exported physics numbers
		public string camera;       // CameraPreferences JSON
		public string[] keyboard;
		public string[] pad;        // one path per ControlBindings.Actions entry, "" when none
		public int secondPlayer;    // SecondPlayerMode
		public int configurationVersion;

		/// <summary>
		/// Only the scheme, physics, camera, second-player mode and both binding lists are
		/// compared. The id, time, note, account and configurationVersion are ignored, so two
		/// captures taken moments apart still count as the same setup. A null binding array
		/// compares equal to an empty one.
		/// </summary>
		public bool SameSetup(SettingsSnapshot other)
		{
			return other != null && scheme == other.scheme && physics == other.physics
				&& camera == other.camera && secondPlayer == other.secondPlayer
				&& string.Join("\n", keyboard ?? Array.Empty<string>()) == string.Join("\n", other.keyboard ?? Array.Empty<string>())
				&& string.Join("\n", pad ?? Array.Empty<string>()) == string.Join("\n", other.pad ?? Array.Empty<string>());
		}
	}

	[Serializable]
	public class SettingsJournal
	{
		public List<SettingsSnapshot> entries = new List<SettingsSnapshot>();
	}

	// A list of the things that decide how the character moves, newest first, so a
	// change can be taken back.
	public static class SettingsHistory
	{
		/// <summary>
		/// Append trims the list back to this many entries. AppendOlder refuses to add once the
		/// list holds this many.
		/// </summary>
		public const int Capacity = 200;
		public static string FolderOverride;
		static SettingsJournal journal;

		public static string File => System.IO.Path.Combine(
			string.IsNullOrEmpty(FolderOverride) ? Application.persistentDataPath : FolderOverride, "torrinex-settings-history.json");

		// Loaded once from File; an unreadable file is moved aside and a fresh journal started.
		static SettingsJournal Journal
		{
			get
			{
				// The journal is cached after the first read. ResetForTests clears the cache so
				// the next access reads File again.
				if (journal != null) return journal;
				// This is assigned before the try so that a throw while reading still leaves an
				// empty journal rather than null.
				journal = new SettingsJournal();
				try
				{
					if (System.IO.File.Exists(File))
						journal = JsonUtility.FromJson<SettingsJournal>(System.IO.File.ReadAllText(File)) ?? new SettingsJournal();
				}
				catch (Exception e)
				{
					Debug.LogWarning("[settings] journal unreadable, starting fresh: " + e.Message);
					// The Unix-seconds suffix keeps moved-aside copies from different seconds
					// apart.
					try { System.IO.File.Move(File, File + ".corrupt-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }
					catch (Exception) { /* the unreadable file stays where it is */ }
				}
				// This guarantees callers never see a null list, whatever the file held.
				if (journal.entries == null) journal.entries = new List<SettingsSnapshot>();
				return journal;
			}
		}

		// Newest first.
		public static IReadOnlyList<SettingsSnapshot> Entries => Journal.entries;

		/// <summary>
		/// This builds a snapshot without storing it. A missing physics or camera part becomes "",
		/// and an unbound action becomes "", so each binding array has exactly one entry per
		/// ControlBindings.Actions element.
		/// </summary>
		public static SettingsSnapshot Capture(Courtyard world, string note)
		{
			return new SettingsSnapshot
			{
				id = Guid.NewGuid().ToString("N"),
				time = DateTimeOffset.UtcNow.ToString("o"),
				note = note ?? "",
				scheme = Ruleset.SchemeOf(world.tuning).ToString(),
				account = PlayFabAccount.Instance != null ? PlayFabAccount.Instance.PlayerId ?? "" : "",
				physics = world.Physics != null ? world.Physics.Export() : "",
				camera = world.LocalWizard != null && world.LocalWizard.view != null
					? JsonUtility.ToJson(world.LocalWizard.view.Settings) : "",
				secondPlayer = (int)world.SecondPlayer,
				configurationVersion = world.ConfigurationVersion,
				keyboard = ControlBindings.Actions.Select(a => ControlBindings.Path(a, false) ?? "").ToArray(),
				pad = ControlBindings.Actions.Select(a => ControlBindings.Path(a, true) ?? "").ToArray(),
			};
		}

		// Remember the state the character is in right now.
		public static SettingsSnapshot Record(Courtyard world, string note)
		{
			// Null means nothing was stored: no world, an ephemeral run, a failed capture, or
			// (from Append) the same setup as the newest entry.
			if (world == null || Ephemeral) return null;
			SettingsSnapshot snapshot;
			try { snapshot = Capture(world, note); }
			catch (Exception e)
			{
				Debug.LogWarning("[settings] not recorded: " + e.Message);
				return null;
			}
			return Append(snapshot);
		}

		// Skips what changed nothing, caps the list and saves.
		public static SettingsSnapshot Append(SettingsSnapshot snapshot)
		{
			var entries = Journal.entries;
			// Identical setup twice in a row tells you nothing the first one did not.
			if (entries.Count > 0 && entries[0].SameSetup(snapshot)) return null;
			// Inserting at 0 keeps the list newest first, so the trim drops the oldest. With 200
			// entries, the insert makes 201 and RemoveRange(200, 1) removes the last one.
			entries.Insert(0, snapshot);
			if (entries.Count > Capacity) entries.RemoveRange(Capacity, entries.Count - Capacity);
			Save();
			return snapshot;
		}

		// Adds an older entry at the end, unless the list is already full.
		public static SettingsSnapshot AppendOlder(SettingsSnapshot snapshot)
		{
			var entries = Journal.entries;
			// There is no same-setup check here. Because the test is >=, the list never grows past
			// Capacity.
			if (entries.Count >= Capacity) return null;
			entries.Add(snapshot);
			Save();
			return snapshot;
		}

		// Takes the character back to a recorded state. Only administrators may restore
		// an entry saved under a scheme other than the default one.
		public static string Restore(Courtyard world, SettingsSnapshot snapshot)
		{
			if (world == null || snapshot == null) return "nothing to go back to";
			// The scheme is checked before anything is applied, so a refused entry leaves
			// bindings, camera and physics untouched.
			if (!Enum.TryParse(snapshot.scheme, out ControlScheme scheme)) return "that entry does not name a setup it understands";
			if (!PlayerAccess.IsAdmin && scheme != GameConfiguration.DefaultScheme) return "that setup is not available on this account";
			// Bindings are restored only up to the shortest of the three lengths. Actions beyond
			// that keep their current binding.
			if (snapshot.keyboard != null && snapshot.pad != null)
				for (int i = 0; i < ControlBindings.Actions.Length && i < snapshot.keyboard.Length && i < snapshot.pad.Length; i++)
				{
					ControlBindings.Set(ControlBindings.Actions[i], false, snapshot.keyboard[i]);
					ControlBindings.Set(ControlBindings.Actions[i], true, snapshot.pad[i]);
				}
			// The camera numbers are applied now, not at the next launch.
			if (!string.IsNullOrEmpty(snapshot.camera) && world.LocalWizard != null && world.LocalWizard.view != null)
			{
				var camera = world.LocalWizard.view.Settings;
				try
				{
					JsonUtility.FromJsonOverwrite(snapshot.camera, camera);
					camera.Validate();
					camera.Save();
					CameraFollowDrafts.Save(camera.follow, scheme);
				}
				catch (ArgumentException) { /* an old entry the range check no longer likes; the camera keeps its own numbers */ }
			}
			// The bindings and camera from the entry are already applied by this point, even
			// though the physics part is missing.
			if (string.IsNullOrEmpty(snapshot.physics)) return "the bindings from then are back; this entry has no physics saved with it";
			// Physics are imported live only when both the scheme and the second-player mode match
			// the running game.
			if (scheme == Ruleset.SchemeOf(world.tuning) && snapshot.secondPlayer == (int)world.SecondPlayer)
			{
				world.Physics.Import(snapshot.physics);
				world.Physics.Flush();
				return "back to " + Label(snapshot) + ".";
			}
			// A different scheme or second-player mode: saved now and applied by the game
			// when it next starts.
			GameSession.PendingPhysics = snapshot.physics;
			GameSession.SessionScheme = scheme;
			GameSession.SessionPlayers = (SecondPlayerMode)snapshot.secondPlayer;
			GameSession.PendingActivity = world.Trials.Current;
			Ruleset.Reload();
			return "going back to " + Label(snapshot) + " - the next launch puts it on, describes itself first (HINTS.md)";
		}

		// The newest physics numbers saved for the given scheme, or null.
		public static string LatestPhysics(ControlScheme scheme)
		{
			string name = scheme.ToString();
			foreach (var entry in Journal.entries)
				if (entry.scheme == name && !string.IsNullOrEmpty(entry.physics)) return entry.physics;
			return null;
		}

		public static string Label(SettingsSnapshot s)
		{
			// The time is stored in round-trip "o" form in UTC and shown in local time. Anything
			// unparseable shows as "sometime".
			var time = DateTimeOffset.TryParse(s.time, out var parsed) ? parsed.ToLocalTime().ToString("MMM d, h:mm tt") : "sometime";
			return time + " · " + s.scheme + (string.IsNullOrEmpty(s.note) ? "" : " · " + s.note);
		}

		// What would change if this entry were restored - shown before asking, so the
		// question is not answered blind.
		public static string Differences(Courtyard world, SettingsSnapshot s)
		{
			var parts = DifferingParts(world, s);
			return parts.Count == 0 ? "This is already the current setup." : "This would change " + string.Join(", ", parts);
		}

		/// <summary>How many parts of the setup restoring this entry would change.</summary>
		public static int Changes(Courtyard world, SettingsSnapshot s) => DifferingParts(world, s).Count;

		static List<string> DifferingParts(Courtyard world, SettingsSnapshot s)
		{
			// Each call captures the live state afresh, so Differences and Changes each take their
			// own capture.
			var now = Capture(world, "");
			var parts = new List<string>();
			// A scheme difference is reported on its own. Physics are compared only when the
			// schemes match.
			if (now.scheme != s.scheme) parts.Add("the control scheme: " + s.scheme);
			else if (now.physics != s.physics) parts.Add("how the character responds");
			if (now.camera != s.camera) parts.Add("the camera");
			if (string.Join("\n", now.keyboard) != string.Join("\n", s.keyboard ?? Array.Empty<string>()) ||
				string.Join("\n", now.pad) != string.Join("\n", s.pad ?? Array.Empty<string>()))
				parts.Add("the controls");
			if (now.secondPlayer != s.secondPlayer) parts.Add(Ruleset.SecondPlayerLabel((SecondPlayerMode)s.secondPlayer).ToLowerInvariant());
			return parts;
		}

		static void Save()
		{
			try
			{
				var file = File;
				// Write-then-swap with a side copy of the last good file: one bad write
				// cannot leave a half file where the history was.
				var tmp = file + ".tmp";
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
				System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(Journal));
				// File.Replace needs an existing destination, so the first save moves the temp
				// file into place instead. The ".prev" file keeps the version being replaced.
				if (System.IO.File.Exists(file)) System.IO.File.Replace(tmp, file, file + ".prev");
				else System.IO.File.Move(tmp, file);
			}
			catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
			{
				Debug.LogWarning("[settings] journal not saved: " + e.Message);
			}
		}

		// Batch-mode runs, and runs started with the marker argument, leave no history
		// record unless a folder was given explicitly.
		static bool Ephemeral => string.IsNullOrEmpty(FolderOverride) &&
			(Application.isBatchMode || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "{path}") >= 0);

		// Test seam.
		public static void ResetForTests() { journal = null; }
	}
}
