/*
 * Builds a bounded summary of one recorded match from a replay file and writes it as deterministic
 * JSON, both for storage and for a content fingerprint. Describe reads a chunked stream and picks
 * report values from the trailing chunk first, then the streamed report, then the header; other
 * files go through FromData. Both paths end in Normalized, which returns a copy with every field
 * clamped, cut or replaced by a fallback. Facts and ToJson index the two-slot arrays that
 * Normalized builds. CanonicalJson only tracks whether a comma is due, so callers must pair Open
 * and Close themselves.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
	public sealed partial class ReplayRecord
	{
		/// <summary>
		/// Taken from the header's version; Normalized keeps 1 to 99 and turns anything else into
		/// 0.
		/// </summary>
		public int replayVersion;

		public int configurationVersion;

		/// <summary>
		/// In a stream this is the sum of the per-chunk frame counts; Normalized keeps 0 to 180001,
		/// else 0.
		/// </summary>
		public int frames;

		public int field;

		/// <summary>
		/// Number of non-null moments that went into the digest in moments, at most 20000.
		/// </summary>
		public int momentCount;

		public int protocol;

		/// <summary>
		/// Set only when the match finished and its report says complete.
		/// </summary>
		public bool complete;

		/// <summary>
		/// For a stream, true only when a type 4 trailing chunk was found.
		/// </summary>
		public bool finished;

		/// <summary>
		/// Seconds; Normalized rounds to thousandths and zeroes values outside 0 to 86400 or not
		/// finite.
		/// </summary>
		public double duration;

		/// <summary>
		/// ToJson writes the literal 3 under its first key, which matches this value.
		/// </summary>
		public const int Version = 3;

		public const string Fingerprint = "fp1";

		// A plain stand-in for the hidden-string table this file reads by number: the numbers are codes whose text is not
		// in the project, so S(n) reads the one fixed placeholder of caa.eei (eei.standin.cs) for every n.
		internal static string S(int n) => global::caa.eei.Placeholder;

		/// <summary>
		/// Exactly 32 lowercase hex characters; Normalized throws when matchId fails this, while
		/// fileId only falls back.
		/// </summary>
		private static readonly Regex MatchIdPattern = new Regex("^[0-9a-f]{32}$");

		/// <summary>
		/// Look items of 1 to 40 letters, digits, underscores or hyphens; Items drops all others.
		/// </summary>
		private static readonly Regex ItemPattern = new Regex("^[A-Za-z0-9_-]{1,40}$");

		/// <summary>
		/// 16 to 32 hex characters in either case; accounts that fail are replaced in Normalized.
		/// </summary>
		private static readonly Regex AccountPattern = new Regex("^[A-Fa-f0-9]{16,32}$");

		public string matchId = "";

		public string fileId = "";

		public string createdUtc = "";

		public string ruleset = "";

		public string configurationHash = "";

		/// <summary>
		/// Lowercase SHA-256 hex of the canonical moment list, produced by MomentsDigest.
		/// </summary>
		public string moments = "";

		public string gameVersion = "";

		public string mode = "unknown";

		/// <summary>
		/// -1 when there is no winner or the match did not finish, otherwise slot 0 or 1.
		/// </summary>
		public int winner = -1;

		public int recorderSlot = -1;

		public string[] names = new string[2] { "", "" };

		public string[] accounts = new string[2] { "", "" };

		public string[] skins = new string[2] { "", "" };

		public int[] score = new int[2];

		public int[] palettes = new int[2];

		/// <summary>
		/// One array of look items per slot; Normalized keeps up to 24 valid items per slot.
		/// </summary>
		public string[][] looks = new string[2][]
		{
			Array.Empty<string>(),
			Array.Empty<string>()
		};

		public static ReplayRecord Describe(string path)
		{
			// Files that are not streams are loaded whole and counted as finished.
			if (!ReplayStream.IsStream(path))
			{
				return FromData(MatchArchive.Load(path), true);
			}
			List<ReplayStream.Chunk> chunks;
			MatchReplayData head;
			MatchReport streamed;
			MatchReplayData tail;
			int frames;
			float last;
			using (FileStream file = File.OpenRead(path))
			{
				// Payloads are used below for chunk types 1, 3 and 4, while type 2 frame chunks
				// are read straight from the file by offset.
				chunks = ReplayStream.Scan(file, (byte type) => type != 2, out var readable);
				// The first chunk must be the type 1 header, or the file is rejected.
				if (chunks.Count == 0 || chunks[0].type != 1)
				{
					throw new InvalidDataException(S(224785));
				}
				head = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(chunks[0].payload));
				if (head == null)
				{
					throw new InvalidDataException(S(224788));
				}
				streamed = null;
				tail = null;
				frames = 0;
				last = 0f;
				// For a frame chunk, 12 bytes are read starting 5 bytes past its offset: bytes 4
				// to 7 give a float time and bytes 8 to 11 an int32 frame count.
				byte[] prefix = new byte[12];
				foreach (ReplayStream.Chunk item in chunks)
				{
					if (item.type == 2)
					{
						file.Seek(item.offset + 5, SeekOrigin.Begin);
						// A short read skips only this chunk.
						if (file.Read(prefix, 0, 12) != 12)
						{
							continue;
						}
						int count = BitConverter.ToInt32(prefix, 8);
						// A count outside 1 to 180001 ends the whole scan, so any type 3 or 4
						// chunk after it is never read and the match counts as unfinished.
						if (count < 1)
						{
							break;
						}
						if (count > 180001)
						{
							break;
						}
						// Time of the last accepted frame chunk; used as the duration when there
						// is no trailing chunk.
						last = BitConverter.ToSingle(prefix, 4);
						frames += count;
					}
					else if (item.type == 3)
					{
						streamed = JsonUtility.FromJson<MatchReport>(Encoding.UTF8.GetString(item.payload));
					}
					else if (item.type == 4)
					{
						tail = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(item.payload));
					}
				}
			}
			bool finished = tail != null;
			// Precedence is trailing report, then streamed report, then header report, then an
			// empty report.
			MatchReport report = ((tail != null) ? tail.report : null) ?? streamed ?? head.report ?? new MatchReport();
			ReplayRecord record = new ReplayRecord
			{
				matchId = report.id ?? S(224817),
				fileId = head.report?.id ?? S(224817),
				replayVersion = head.version,
				createdUtc = (string.IsNullOrEmpty(report.createdUtc) ? (head.report?.createdUtc ?? S(224817)) : report.createdUtc),
				ruleset = report.ruleset,
				configurationVersion = report.configurationVersion,
				configurationHash = report.configurationHash,
				winner = (finished ? report.winner : (-1)),
				complete = (finished && report.complete),
				finished = finished,
				duration = (finished ? report.duration : last),
				frames = frames,
				recorderSlot = head.recorderSlot,
				protocol = head.protocol,
				gameVersion = Either((tail != null) ? tail.gameVersion : null, head.gameVersion),
				mode = ModeOf(head.matchKind, head.report?.id, report.id)
			};
			// Field, palettes and looks come from one source as a group, the trailing chunk if
			// present, rather than field by field as Either does.
			MatchReplayData durable = tail ?? head;
			record.names = Pair(report.names);
			record.score = new int[2]
			{
				At(report.score, 0),
				At(report.score, 1)
			};
			record.accounts = new string[2]
			{
				Either((tail != null) ? tail.firstAccount : null, head.firstAccount),
				Either((tail != null) ? tail.secondAccount : null, head.secondAccount)
			};
			record.skins = new string[2]
			{
				Either((tail != null) ? tail.firstSkin : null, head.firstSkin),
				Either((tail != null) ? tail.secondSkin : null, head.secondSkin)
			};
			record.field = durable.field;
			record.palettes = new int[2] { durable.firstPalette, durable.secondPalette };
			record.looks = new string[2][] { durable.firstLook, durable.secondLook };
			(record.moments, record.momentCount) = MomentsDigest(report.moments);
			return record.Normalized();
		}

		/// <summary>
		/// A negative frames argument means the count of data.frames, or 0 when that list is null.
		/// matchId and fileId are both taken from the same report id, so ModeOf here decides by
		/// kind alone.
		/// </summary>
		public static ReplayRecord FromData(MatchReplayData data, bool finished, int frames = -1, float last = 0f)
		{
			MatchReport report = data.report;
			ReplayRecord record = new ReplayRecord
			{
				matchId = report.id ?? S(224817),
				fileId = report.id ?? S(224817),
				replayVersion = data.version,
				createdUtc = report.createdUtc ?? S(224817),
				ruleset = report.ruleset,
				configurationVersion = report.configurationVersion,
				configurationHash = report.configurationHash,
				winner = (finished ? report.winner : (-1)),
				complete = (finished && report.complete),
				finished = finished,
				duration = (finished ? report.duration : last),
				frames = ((frames < 0) ? (data.frames?.Count ?? 0) : frames),
				recorderSlot = data.recorderSlot,
				protocol = data.protocol,
				gameVersion = data.gameVersion,
				field = data.field,
				names = Pair(report.names),
				score = new int[2]
				{
					At(report.score, 0),
					At(report.score, 1)
				},
				accounts = new string[2] { data.firstAccount, data.secondAccount },
				skins = new string[2] { data.firstSkin, data.secondSkin },
				palettes = new int[2] { data.firstPalette, data.secondPalette },
				looks = new string[2][] { data.firstLook, data.secondLook },
				mode = ModeOf(data.matchKind, report.id, report.id)
			};
			(record.moments, record.momentCount) = MomentsDigest(report.moments);
			return record.Normalized();
		}

		/// <summary>
		/// Kinds 2 and 1 each map to a fixed mode. For any other kind, two non-empty ids that
		/// differ give the same mode as kind 2, and all remaining cases give the default that
		/// Normalized also falls back to.
		/// </summary>
		public static string ModeOf(int kind, string fileId, string matchId)
		{
			if (kind == 2)
			{
				return S(224822);
			}
			if (kind == 1)
			{
				return S(224819);
			}
			if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(matchId) && fileId != matchId)
			{
				return S(224822);
			}
			return S(224791);
		}

		/// <summary>
		/// Returns a when it is non-empty, else b, and the fallback only when b is null.
		/// </summary>
		private static string Either(string a, string b)
		{
			return ((!string.IsNullOrEmpty(a)) ? a : (b ?? S(224817))) ?? S(224817);
		}

		private static string[] Pair(string[] a)
		{
			return new string[2]
			{
				(a != null && a.Length != 0) ? a[0] : S(224817),
				(a != null && a.Length > 1) ? a[1] : S(224817)
			};
		}

		/// <summary>
		/// Missing array or index out of range yields 0.
		/// </summary>
		private static int At(int[] a, int i)
		{
			if (a != null && a.Length > i)
			{
				return a[i];
			}
			return 0;
		}

		/// <summary>
		/// Cuts by UTF-16 units, so a pair can be split; Quote then writes the lone half in escaped
		/// form.
		/// </summary>
		private static string Text(string v, int max)
		{
			if (v != null)
			{
				if (v.Length <= max)
				{
					return v;
				}
				return v.Substring(0, max);
			}
			return S(224817);
		}

		/// <summary>
		/// Out-of-range values get the fallback, not the nearest bound: Clamp(1200, 0, 999, 0)
		/// gives 0.
		/// </summary>
		private static int Clamp(int v, int lo, int hi, int fb)
		{
			if (v < lo || v > hi)
			{
				return fb;
			}
			return v;
		}

		/// <summary>
		/// NaN, infinities and out-of-range values become 0.
		/// </summary>
		private static double Finite(double v, double lo, double hi)
		{
			if (!double.IsFinite(v) || v < lo || v > hi)
			{
				return 0.0;
			}
			return v;
		}

		/// <summary>
		/// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2.
		/// </summary>
		private static double Round(double v)
		{
			return Math.Floor(v + 0.5);
		}

		/// <summary>
		/// Whole quarter seconds: 12.37 becomes 49.48, plus 0.5 is 49.98, which floors to 49.
		/// </summary>
		private static long QuarterSeconds(float duration)
		{
			return (long)Round(Finite((double)duration, 0.0, 86400.0) * 4.0);
		}

		private static string[] Items(string[] value)
		{
			if (value != null)
			{
				return (from x in value
					where x != null
					where ItemPattern.IsMatch(x)
					select x).Take(24).ToArray();
			}
			return Array.Empty<string>();
		}

		/// <summary>
		/// The first 20000 entries are taken before nulls are removed, so the count can be below
		/// 20000 even for longer lists. Each moment becomes an array of quarter seconds, player,
		/// kind cut to 24 characters and points; a player outside 0 to 1 is written as 0. Hashing
		/// this fixed form gives equal digests for equal bounded moment data.
		/// </summary>
		public static (string digest, int count) MomentsDigest(List<MatchMoment> moments)
		{
			List<MatchMoment> moments2 = (from m in (moments ?? new List<MatchMoment>()).Take(20000)
				where m != null
				select m).ToList();
			CanonicalJson canonicalJson = new CanonicalJson();
			canonicalJson.Open('[');
			foreach (MatchMoment item in moments2)
			{
				canonicalJson.Open('[');
				canonicalJson.Number(QuarterSeconds(item.time));
				canonicalJson.Number(Clamp(item.player, 0, 1, 0));
				canonicalJson.String(Text(item.kind, 24));
				canonicalJson.Number(Clamp(item.points, -1000000, 1000000, 0));
				canonicalJson.Close(']');
			}
			canonicalJson.Close(']');
			return (digest: Sha256(canonicalJson.ToString()), count: moments2.Count);
		}

		/// <summary>
		/// Throws on an invalid matchId. Otherwise it works on a shallow clone but assigns fresh
		/// arrays to every array field, so the receiver's own arrays are left as they were.
		/// </summary>
		public ReplayRecord Normalized()
		{
			if (!MatchIdPattern.IsMatch(matchId ?? S(224817)))
			{
				throw new InvalidDataException(S(224818));
			}
			ReplayRecord obj = (ReplayRecord)MemberwiseClone();
			obj.fileId = (MatchIdPattern.IsMatch(fileId ?? S(224817)) ? fileId : S(224817));
			obj.replayVersion = Clamp(replayVersion, 1, 99, 0);
			obj.createdUtc = Text(createdUtc, 40);
			obj.ruleset = Text(ruleset, 40);
			obj.configurationVersion = Clamp(configurationVersion, 0, 1000000000, 0);
			obj.configurationHash = Text(configurationHash, 80);
			obj.names = new string[2]
			{
				Text(names?[0], 32),
				Text(names?[1], 32)
			};
			// Takes at most two entries, replaces invalid ones with the fallback and pads to
			// exactly two.
			obj.accounts = (from a in (accounts ?? new string[2]).Take(2)
				select (a == null || !AccountPattern.IsMatch(a)) ? S(224817) : a).Concat(new string[2] { S(224817), S(224817) }).Take(2)
				.ToArray();
			obj.score = new int[2]
			{
				Clamp(At(score, 0), 0, 999, 0),
				Clamp(At(score, 1), 0, 999, 0)
			};
			obj.winner = Clamp(winner, -1, 1, -1);
			obj.duration = Round(Finite(duration, 0.0, 86400.0) * 1000.0) / 1000.0;
			obj.frames = Clamp(frames, 0, 180001, 0);
			obj.field = Clamp(field, 0, 99, 0);
			obj.looks = new string[2][]
			{
				Items(looks?[0]),
				Items((looks?.Length > 1) ? looks[1] : null)
			};
			obj.skins = new string[2]
			{
				Text(skins?[0], 64),
				Text((skins?.Length > 1) ? skins[1] : null, 64)
			};
			obj.palettes = new int[2]
			{
				Clamp(At(palettes, 0), 0, 999, 0),
				Clamp(At(palettes, 1), 0, 999, 0)
			};
			obj.moments = (Regex.IsMatch(moments ?? S(224817), S(224820)) ? moments : S(224817));
			obj.momentCount = Clamp(momentCount, 0, 20000, 0);
			obj.recorderSlot = Clamp(recorderSlot, -1, 1, -1);
			obj.gameVersion = Text(gameVersion, 32);
			obj.protocol = Clamp(protocol, 0, 1000000, 0);
			// Only the two modes ModeOf gives for kinds 1 and 2 pass through; any other value
			// becomes the default mode.
			obj.mode = (((mode == S(224822)) || (mode == S(224819))) ? mode : S(224791));
			return obj;
		}

		/// <summary>
		/// Writes the match identity in a fixed shape. It leaves out fileId, createdUtc, frames,
		/// momentCount, recorderSlot, replayVersion, configurationVersion and mode, and writes the
		/// duration rounded to whole seconds.
		/// </summary>
		public string Facts()
		{
			List<(string, int)> list = (from i in Enumerable.Range(0, 2)
				select ((accounts[i].Length > 0) ? accounts[i] : (S(224810) + i), i)).ToList();
			// When both slots have accounts, they are ordered by account, so swapping which player
			// sat in which slot gives the same text.
			if (accounts[0].Length > 0 && accounts[1].Length > 0)
			{
				list.Sort(((string account, int slot) a, (string account, int slot) b) => string.CompareOrdinal(a.account, b.account));
			}
			CanonicalJson canonicalJson = new CanonicalJson();
			canonicalJson.Open('{');
			canonicalJson.Key(S(224825));
			canonicalJson.String(S(224809));
			canonicalJson.Key(S(224826));
			canonicalJson.String(matchId);
			canonicalJson.Key(S(224827));
			canonicalJson.Open('[');
			foreach (var (text, num) in list)
			{
				canonicalJson.Open('{');
				canonicalJson.Key(S(224811));
				canonicalJson.String(text);
				canonicalJson.Key(S(224812));
				canonicalJson.String(names[num]);
				canonicalJson.Key(S(224828));
				canonicalJson.String(skins[num]);
				canonicalJson.Key(S(224829));
				canonicalJson.Number(palettes[num]);
				canonicalJson.Key(S(224830));
				canonicalJson.Open('[');
				// Looks are deduplicated and sorted ordinally, so item order does not change the
				// output.
				foreach (string item in looks[num].Distinct().OrderBy((string x) => x, StringComparer.Ordinal))
				{
					canonicalJson.String(item);
				}
				canonicalJson.Close(']');
				canonicalJson.Key(S(224797));
				canonicalJson.Number(score[num]);
				canonicalJson.Close('}');
			}
			canonicalJson.Close(']');
			canonicalJson.Key(S(224831));
			// winner is limited to -1 to 1 by Normalized, so it is a valid index whenever it is 0
			// or more.
			canonicalJson.String((winner >= 0) ? ((accounts[winner].Length > 0) ? accounts[winner] : (S(224810) + winner)) : S(224817));
			canonicalJson.Key(S(224832));
			canonicalJson.Bool(complete);
			canonicalJson.Key(S(224833));
			canonicalJson.Bool(finished);
			canonicalJson.Key(S(224834));
			canonicalJson.Number((long)Round(duration));
			canonicalJson.Key(S(224835));
			canonicalJson.String(moments);
			canonicalJson.Key(S(224836));
			canonicalJson.Number(field);
			canonicalJson.Key(S(224837));
			canonicalJson.String(ruleset);
			canonicalJson.Key(S(224838));
			canonicalJson.String(configurationHash);
			canonicalJson.Key(S(224839));
			canonicalJson.Number(protocol);
			canonicalJson.Key(S(224840));
			canonicalJson.String(gameVersion);
			canonicalJson.Close('}');
			return canonicalJson.ToString();
		}

		/// <summary>
		/// A fixed prefix followed by the SHA-256 of Facts.
		/// </summary>
		public string FingerprintValue()
		{
			return S(224841) + Sha256(Facts());
		}

		/// <summary>
		/// Key order is fixed. looks is written as a two-element array of string arrays, and
		/// momentCount is written next to the digest.
		/// </summary>
		public string ToJson()
		{
			CanonicalJson canonicalJson = new CanonicalJson();
			canonicalJson.Open('{');
			canonicalJson.Key(S(224522));
			canonicalJson.Number(3L);
			canonicalJson.Key(S(224826));
			canonicalJson.String(matchId);
			canonicalJson.Key(S(224842));
			canonicalJson.String(fileId);
			canonicalJson.Key(S(224843));
			canonicalJson.Number(replayVersion);
			canonicalJson.Key(S(224844));
			canonicalJson.String(createdUtc);
			canonicalJson.Key(S(224837));
			canonicalJson.String(ruleset);
			canonicalJson.Key(S(224845));
			canonicalJson.Number(configurationVersion);
			canonicalJson.Key(S(224838));
			canonicalJson.String(configurationHash);
			canonicalJson.Key(S(224846));
			canonicalJson.Strings(names);
			canonicalJson.Key(S(224847));
			canonicalJson.Strings(accounts);
			canonicalJson.Key(S(224797));
			canonicalJson.Numbers(score);
			canonicalJson.Key(S(224831));
			canonicalJson.Number(winner);
			canonicalJson.Key(S(224832));
			canonicalJson.Bool(complete);
			canonicalJson.Key(S(224833));
			canonicalJson.Bool(finished);
			canonicalJson.Key(S(224848));
			canonicalJson.Double(duration);
			canonicalJson.Key(S(224849));
			canonicalJson.Number(frames);
			canonicalJson.Key(S(224836));
			canonicalJson.Number(field);
			canonicalJson.Key(S(224850));
			canonicalJson.Open('[');
			canonicalJson.Strings(looks[0]);
			canonicalJson.Strings(looks[1]);
			canonicalJson.Close(']');
			canonicalJson.Key(S(224851));
			canonicalJson.Strings(skins);
			canonicalJson.Key(S(224852));
			canonicalJson.Numbers(palettes);
			canonicalJson.Key(S(224835));
			canonicalJson.String(moments);
			canonicalJson.Key(S(224853));
			canonicalJson.Number(momentCount);
			canonicalJson.Key(S(224854));
			canonicalJson.Number(recorderSlot);
			canonicalJson.Key(S(224840));
			canonicalJson.String(gameVersion);
			canonicalJson.Key(S(224839));
			canonicalJson.Number(protocol);
			canonicalJson.Key(S(224796));
			canonicalJson.String(mode);
			canonicalJson.Close('}');
			return canonicalJson.ToString();
		}

		/// <summary>
		/// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
		/// </summary>
		public static string Sha256(string text)
		{
			using SHA256 sHA = SHA256.Create();
			return Hex(sHA.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}

		/// <summary>
		/// BitConverter.ToString gives uppercase byte pairs with separators; the result is
		/// lowercased after the replace.
		/// </summary>
		public static string Hex(byte[] bytes)
		{
			return BitConverter.ToString(bytes).Replace(S(224855), S(224817)).ToLowerInvariant();
		}
	}
	public sealed partial class CanonicalJson
	{
		private static string S(int n) => ReplayRecord.S(n);

		private readonly StringBuilder text = new StringBuilder();

		/// <summary>
		/// True right after Open or Key, so the next value gets no leading comma.
		/// </summary>
		private bool first = true;

		/// <summary>
		/// Writes a comma before every sibling except the first one, then marks that a sibling now
		/// exists.
		/// </summary>
		private void Sep()
		{
			if (!first)
			{
				text.Append(',');
			}
			first = false;
		}

		public void Open(char c)
		{
			Sep();
			text.Append(c);
			first = true;
		}

		/// <summary>
		/// Leaves first false so the next sibling after the closed container gets a comma.
		/// </summary>
		public void Close(char c)
		{
			text.Append(c);
			first = false;
		}

		/// <summary>
		/// Sets first to true so the value that follows the colon is not preceded by a comma.
		/// </summary>
		public void Key(string key)
		{
			Sep();
			Quote(key);
			text.Append(':');
			first = true;
		}

		public void Number(long v)
		{
			Sep();
			text.Append(v.ToString(CultureInfo.InvariantCulture));
		}

		public void Double(double v)
		{
			Sep();
			// Whole numbers below 1e15 in magnitude are written as integers, so 12.0 becomes 12;
			// all other values use the format string.
			text.Append((!(v != Math.Floor(v) || Math.Abs(v) >= 1E+15)) ? ((long)v).ToString(CultureInfo.InvariantCulture) : v.ToString(S(224856), CultureInfo.InvariantCulture));
		}

		public void Bool(bool v)
		{
			Sep();
			text.Append(v ? S(224856) : S(224857));
		}

		public void String(string v)
		{
			Sep();
			Quote(v ?? S(224817));
		}

		/// <summary>
		/// A null sequence is written as an empty array.
		/// </summary>
		public void Strings(IEnumerable<string> values)
		{
			Open('[');
			foreach (string item in values ?? Array.Empty<string>())
			{
				String(item);
			}
			Close(']');
		}

		public void Numbers(IEnumerable<int> values)
		{
			Open('[');
			foreach (int item in values ?? Array.Empty<int>())
			{
				Number(item);
			}
			Close(']');
		}

		/// <summary>
		/// Escapes quotes, backslashes and the common control characters by name; other characters
		/// below space and unpaired surrogates get a numeric escape; properly paired surrogates are
		/// copied through unchanged.
		/// </summary>
		private void Quote(string v)
		{
			text.Append('"');
			for (int i = 0; i < v.Length; i++)
			{
				char c = v[i];
				switch (c)
				{
				case '"':
					text.Append(S(224858));
					continue;
				case '\\':
					text.Append(S(224859));
					continue;
				case '\b':
					text.Append(S(224860));
					continue;
				case '\f':
					text.Append(S(224861));
					continue;
				case '\n':
					text.Append(S(224862));
					continue;
				case '\r':
					text.Append(S(224863));
					continue;
				case '\t':
					text.Append(S(224864));
					continue;
				}
				bool flag = (char.IsHighSurrogate(c) ? (i + 1 >= v.Length || !char.IsLowSurrogate(v[i + 1])) : (char.IsLowSurrogate(c) && (i <= 0 || !char.IsHighSurrogate(v[i - 1]))));
				if (c < ' ' || flag)
				{
					text.Append(S(224865)).Append(((int)c).ToString(S(224866)));
				}
				else
				{
					text.Append(c);
				}
			}
			text.Append('"');
		}

		public override string ToString()
		{
			return text.ToString();
		}
	}
	[Serializable]
	public sealed partial class ReplayRenderJob
	{
		public string id;

		public string replay;

		public string folder;

		public string label;

		public string output;

		public string errorCode;

		public int pid;

		public int parentPid;

		public int width;

		public int height;

		public int fps;

		public long started;

		public long heartbeat;

		public long processStarted;

		public bool hasCinematic;

		public TimeOfDay timeOfDay;

		public GraphicsOptions graphics;

		public float from;

		public float to;

		public float progress;

		public float yaw;

		public float pitch;

		public Vector3 position;

		public ReplayCameraMode camera;

		public ReplayVideoEncoder.VideoFormat format;

		public ReplayCinematic cinematic;

		private static string S(int n) => ReplayRecord.S(n);

		/// <summary>
		/// The default state is one of the four that Active accepts, so a freshly created job
		/// counts as active.
		/// </summary>
		public string state = S(224867);

		public string message = S(224868);

		/// <summary>
		/// True for exactly four state values, the default one included.
		/// </summary>
		public bool Active
		{
			get
			{
				if (!(state == S(224867)) && !(state == S(224791)) && !(state == S(224800)))
				{
					return state == S(224869);
				}
				return true;
			}
		}
	}
	[Serializable]
	internal sealed class ReplayRenderControl
	{
		public long until;

		public bool pause;
	}
}
