/*
 * Measures this client's latency and packet loss per region through the Unity QoS service and
 * caches the result as JSON that PartyHostSelection.Read accepts. CurrentJson returns the cached
 * string only while Read still validates it, which includes being at most five minutes old.
 * RefreshAsync runs at most one measurement at a time and waits up to five seconds for it. Every
 * finished attempt, whether it succeeded or failed, blocks the next attempt for sixty seconds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torrinex
{
	public static class MatchHostQuality
	{
		static string current = "";
		static Task refresh;
		static float retryAt;

		public static string CurrentJson =>
			PartyHostSelection.Read(current, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) is null ? "" : current;

		public static async Task RefreshAsync()
		{
			// Skip if a valid measurement exists, if the retry window is still open, or if an
			// earlier Measure task is still running.
			if (CurrentJson.Length > 0 || Time.realtimeSinceStartup < retryAt || refresh is { IsCompleted: false }) return;
			refresh = Measure();
			// After the timeout Measure keeps running in the background, and refresh keeps a
			// reference to it so a later call does not start a second one.
			await Task.WhenAny(refresh, Task.Delay(5000));
		}

		static async Task Measure()
		{
			try
			{
				await OnlineRoom.EnsureServicesSignedIn();
				var results = await Unity.Services.Qos.QosService.Instance.GetSortedQosResultsAsync("MATCH_PLAYER", null);
				// Keeps the first result per valid region with latency 0–9999 and loss below 1, at
				// most 16 regions; loss is scaled to thousandths, so 0.025 becomes 25.
				var m = new PartyHostSelection.Measurement
				{
					at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
					samples = results.Where(r => PartyHostSelection.ValidRegion(r.Region) &&
													r.AverageLatencyMs is >= 0 and <= 9999 &&
													r.PacketLossPercent is >= 0 and < 1)
						.GroupBy(r => r.Region)
						.Select(g => g.First())
						.Take(16)
						.Select(r => new PartyHostSelection.Sample
						{
							r = r.Region,
							t = r.AverageLatencyMs,
							l = (int)Math.Round(r.PacketLossPercent * 1000)
						})
						.ToArray()
				};
				var json = JsonUtility.ToJson(m);
				// Trims samples from the end until the JSON fits Read's 960-character limit.
				while (json.Length > 960 && m.samples.Length > 0)
				{
					m.samples = m.samples.Take(m.samples.Length - 1).ToArray();
					json = JsonUtility.ToJson(m);
				}
				// If no samples remain, clears the cache, so CurrentJson reads empty.
				current = m.samples.Length > 0 ? json : "";
			}
			catch (OperationCanceledException) { }
			catch (Exception error)
			{
				Debug.LogWarning("Match latency refresh failed: " + (error is AuthenticationException e ? e.ErrorCode.ToString() : error.GetType().Name));
			}
			finally { retryAt = Time.realtimeSinceStartup + 60; }
		}
	}
}
