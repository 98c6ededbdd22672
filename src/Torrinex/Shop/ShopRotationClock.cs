using System;
using caa;

namespace Torrinex
{
	/// <summary>Server-authoritative shelf clock: local uptime is never a rotation source.</summary>
	public sealed class ShopRotationClock
	{
		const double RetryBackOffSeconds = 30.0;
		double nextAttempt;
		long observed;
		/// <summary>Human remaining-time text, or the ready prompt.</summary>
		public static string Label(long rotatesAt, long serverNow)
		{
			// A zero or negative rotatesAt means no schedule is known, so the label is blank
			// rather than a countdown.
			if(rotatesAt <= 0)return eei.E();
			if(serverNow >= rotatesAt)return eei.bkR();
			var span = TimeSpan.FromMilliseconds(rotatesAt - serverNow);
			// Whole days fold into the hour count. For example, 26 hours 5 minutes shows as 26 and
			// 5, and under an hour shows minutes and seconds.
			return span.TotalHours >= 1 ? string.Format(eei.bkS(), (int)span.TotalHours, span.Minutes)
				: string.Format(eei.bkr(), span.Minutes, span.Seconds);
		}
		/// <summary>Prove a crossing; failure enters backoff while retaining the still-correct schedule.</summary>
		public bool ShouldRefresh(long rotatesAt, long serverNow, double elapsed, bool busy)
		{
			// A new schedule from the server clears the backoff so its crossing can be tried at
			// once.
			if(observed != rotatesAt)
			{
				observed = rotatesAt;
				nextAttempt = 0;
			}
			if(busy || rotatesAt <= 0 || serverNow < rotatesAt || elapsed < nextAttempt)return false;
			// If a refresh fails and the schedule stays the same, the next try waits 30 seconds,
			// for example from elapsed 12 until 42, instead of repeating every frame.
			nextAttempt = elapsed + RetryBackOffSeconds;
			return true;
		}
	}
}
