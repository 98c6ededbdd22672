using UnityEngine;
using System.IO;

namespace Torrinex
{
	/// <summary>The sentence owed to a failed export: the wording put in the viewer's hands, and the
	/// reference that gets it to us.
	///
	/// <para><b>The reference is the report.</b> With it, one line in a bug report reaches exactly the
	/// saved match that failed. The identifier is already a GUID, so it needs nothing invented.</para>
	///
	/// <para>The code is the first twelve characters of the identifier, upper-cased.</para></summary>
	public static class ReplayExportFailure
	{
		public static string Reference(string id)
		{
			// Nothing to point at is not a reference waiting to be invented, and an identifier
			// that is not a GUID is refused rather than mined.
			if (!System.Guid.TryParseExact(id, "N", out var guid))
				return "";
			// The "N" format round-trips any casing to lowercase hex, so differently cased ids
			// give one reference: "3f2a9c01b7e4…" gives "3F2A9C01B7E4", twelve of the 32 digits.
			return guid.ToString("N").Substring(0, 12).ToUpperInvariant();
		}

		/// <summary>The sentence itself, with the code and the reference. Every failure that can end
		/// an export funnels through here, so the wording stays one thing.</summary>
		public static string Message(string code, string id)
		{
			string what;
			switch (code)
			{
				case ExportResult.ErrorSource:    what = "that saved match is no longer where it was written"; break;
				case ExportResult.ErrorPermission: what = "the game was not allowed to use that file"; break;
				case ExportResult.ErrorCanceled:   what = "the save was cancelled"; break;
				case ExportResult.ErrorUnsupported: what = "this build cannot deliver it this way"; break;
				// Write and disk-full share one wording; the code in parentheses still tells them
				// apart.
				case ExportResult.ErrorWrite:
				case ExportResult.ErrorDiskFull:   what = "the file could not be written"; break;
				default:                          what = "something unexpected stopped it"; break;
			}
			return "Could not save the video (" + code + ") for saved match " + Reference(id) + ": " + what;
		}

		/// <summary>A small diagnostic file in the archive's diagnostics folder, and a line in the log.
		///
		/// <para>Nothing is swallowed silently: when the diagnostic cannot be written, the log says
		/// so.</para></summary>
		public static string Record(string code, string id, string detail)
		{
			// Logged before any disk work, so this line exists even when the diagnostic write
			// throws; it carries both the short reference and the full id.
			Debug.LogWarning($"Video export failed ({code}) for saved match {Reference(id)} ({id}): {detail}");
			try
			{
				// The same parse as Reference, so the file name is always 32 hex digits plus
				// ".json" and cannot leave the diagnostics folder.
				if (System.Guid.TryParseExact(id, "N", out _))
				{
					// Beside the saved match it describes: a player looking at the archive finds
					// the failure where they find the cause, and nothing needs a second location.
					string dir = Path.Combine(MatchArchive.Folder, "export-diagnostics");
					Directory.CreateDirectory(dir);
					string file = Path.Combine(dir, id + ".json");
					var record = new Diagnostic {
						id = id, code = code, reference = Reference(id),
						utc = System.DateTime.UtcNow.ToString("o"),
						version = Application.version, platform = Application.platform.ToString(),
						detail = detail
					};
					// WriteAllText overwrites, so a later failure of the same match replaces the
					// earlier diagnostic rather than adding one.
					File.WriteAllText(file, JsonUtility.ToJson(record, true));
				}
			}
			catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
			{
				// The diagnostic is best-effort: the viewer's message is already out, and the log
				// line above is the fallback this build could not write to disk.
				Debug.LogWarning($"Could not write the export diagnostic for saved match {Reference(id)}: {e.Message}");
			}
			// The viewer's sentence does not depend on whether the diagnostic reached disk.
			return Message(code, id);
		}

		/// <summary>Fail a job with the one sentence a viewer reads: the code and the reference. The
		/// message replaces the job's progress wording, which has stopped being true.</summary>
		public static void Fail(ReplayRenderJob job, string code, string detail)
		{
			job.state = ReplayRenderJob.Failed;
			job.errorCode = code;
			job.message = Record(code, job.id, detail);
		}

		// The record written beside the archive: what the viewer's message and a bug report both need.
		[System.Serializable]
		private sealed class Diagnostic
		{
			public string id;
			public string code;
			public string reference;
			public string utc;
			public string version;
			public string platform;
			public string detail;
		}
	}
}
