/*
 * Validates per-account region measurements and picks a party host account and region from them.
 * Read turns a JSON string into a Measurement, or into null if the string breaks any limit. Select
 * combines the readable measurements to score each host candidate in each region that every
 * account shares. Ordinal sorting and first-wins ties make the choice depend only on the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrinex
{
	public static class PartyHostSelection
	{
		[Serializable]
		public sealed class Sample
		{
			public string r = "";
			public int t;
			public int l;
		}

		[Serializable]
		public sealed class Measurement
		{
			public long at;
			public Sample[] samples = Array.Empty<Sample>();
		}

		public readonly struct Choice
		{
			public readonly string account;
			public readonly string region;

			public Choice(string account, string region)
			{
				this.account = account;
				this.region = region;
			}
		}

		/// <summary>
		/// Accepts 1–64 characters, limited to lowercase ASCII letters, digits and hyphen.
		/// </summary>
		public static bool ValidRegion(string region)
		{
			return region is { Length: > 0 and <= 64 } &&
				   region.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
		}

		public static Measurement Read(string json, long now)
		{
			// Any parse failure, timestamp more than 5 s ahead or 5 min old, sample count outside
			// 1–16, out-of-range value, or duplicate region yields null instead of an exception.
			if (string.IsNullOrEmpty(json) || json.Length > 960) return null;
			try
			{
				var m = UnityEngine.JsonUtility.FromJson<Measurement>(json);
				if (m == null || m.at > now + 5000 || m.at < now - 300000 || m.samples == null ||
					m.samples.Length is < 1 or > 16 ||
					m.samples.Any(s =>
						s == null || !ValidRegion(s.r) || s.t is < 0 or > 9999 || s.l is < 0 or >= 1000) ||
					m.samples.Select(s => s.r).Distinct().Count() != m.samples.Length) return null;
				return m;
			}
			catch (Exception) { return null; }
		}

		public static Choice Select(IEnumerable<(string account, string json)> candidates, long now)
		{
			// Accounts listed more than once are dropped, and the rest are sorted so measured[0]
			// is the same fallback for every caller.
			var measured = candidates
				.Where(c => !string.IsNullOrEmpty(c.account))
				.GroupBy(c => c.account, StringComparer.Ordinal)
				.Where(g => g.Count() == 1)
				.OrderBy(g => g.Key, StringComparer.Ordinal)
				.Select(g => (g.Key, Read(g.First().json, now)))
				.ToArray();
			if (measured.Length == 0) return new Choice("", "");
			var ready = measured.Where(e => e.Item2 != null).ToArray();
			if (ready.Length == 0) return new Choice(measured[0].Key, "");
			string account = "", region = "";
			double best = double.MaxValue;
			// Only regions in the first ready entry, and present in every ready entry, are scored.
			foreach (var region0 in ready[0].Item2.samples.Select(s => s.r).OrderBy(r => r, StringComparer.Ordinal))
			{
				if (ready.Any(e => !e.Item2.samples.Any(s => s.r == region0))) continue;
				var peers = ready
					.Select(e => (e.Item1, sample: e.Item2.samples.First(s => s.r == region0)))
					.ToArray();
				foreach (var host in peers)
				{
					var links = peers.Where(e => e.Item1 != host.Item1).ToArray();
					double latency = links.Length == 0 ? host.sample.t : links.Max(e => host.sample.t + e.sample.t);
					double total = links.Length == 0 ? host.sample.t : links.Average(e => host.sample.t + e.sample.t);
					double loss = host.sample.l + (links.Length == 0 ? 0 : links.Max(e => e.sample.l));
					// Example: host t=20 l=0, with peers t=30 l=5 and t=50 l=10, gives latency 70,
					// total 60, loss 10 and score 280+60+80=420.
					double score = latency * 4 + total + loss * 8;
					// A strict comparison keeps the earliest candidate on ties.
					if (score >= best) continue;
					best = score;
					account = host.Item1;
					region = region0;
				}
			}
			// With no common region, the first account is returned with an empty region.
			return account.Length > 0 ? new Choice(account, region) : new Choice(measured[0].Key, "");
		}
	}
}
