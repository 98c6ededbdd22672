/*
 * Reads command-line switches and an environment variable to decide which native check modes run.
 * CollectorNativePresentation keeps a static list of frames plus a pass flag and reason, and
 * Finish writes them as a JSON receipt. SkyRingLapClock turns a rising total of gates passed into
 * lap times. The last classes are serializable request and reply shapes for course records.
 */
using System;
using caa;
using UnityEngine;

namespace Torrinex
{
	public sealed class ShopSpecialNativeCheck : MonoBehaviour
	{
		public const string Product = "Syrinor Shop Review";
		public const string Identifier = "com.ixmevan.syrinor.shop-review";
		/// <summary>
		/// Each switch is true when its exact argument appears among the process's command-line
		/// arguments.
		/// </summary>
		static bool FreeRequested => Array.IndexOf(Environment.GetCommandLineArgs(), eei.bkV()) >= 0;
		/// <summary>
		/// Also needs Requested and VictoryRequested, then the environment value must equal one of
		/// three accepted strings; a missing variable matches none of them.
		/// </summary>
		public static bool ImportedVictoryRequested => Requested && VictoryRequested && Environment.GetEnvironmentVariable(eei.bkv()) is var value
			&& (value == eei.bkW() || value == eei.bkw() || value == eei.bkX());
		static bool LiveShopRequested => Array.IndexOf(Environment.GetCommandLineArgs(), eei.bkx()) >= 0;
		public static bool PeerRequested => Array.IndexOf(Environment.GetCommandLineArgs(), eei.bkY()) >= 0;
		public static bool PodiumRequested => Array.IndexOf(Environment.GetCommandLineArgs(), eei.bky()) >= 0;
		public static bool VictoryRequested => Array.IndexOf(Environment.GetCommandLineArgs(), eei.bkZ()) >= 0;
		public static bool WardrobeRequested => Array.IndexOf(Environment.GetCommandLineArgs(), eei.bkz()) >= 0;
		/// <summary>
		/// Requested is constant false, so ImportedVictoryRequested and
		/// CollectorNativePresentation.Requested are false too, since both are combined with it by
		/// &amp;&amp;.
		/// </summary>
		public static bool Requested => false;
	}
	internal static class CollectorNativePresentation
	{
		const string Capability = "COLLECTOR_NATIVE_RELAY_V3";
		static readonly System.Collections.Generic.List<Frame> frames = new System.Collections.Generic.List<Frame>();
		[Serializable] sealed class Frame
		{
			public string file, role, view;
			public int gesture; public bool reduced; public float motion, scaledTime;
		}
		[Serializable] sealed class Receipt
		{
			public string capability, result, reason, platform, version;
			public bool relay, accountRewards, persistentProgression;
			public Frame[] frames;
		}
		public static bool Requested => ShopSpecialNativeCheck.Requested && ShopSpecialNativeCheck.PeerRequested;
		public static bool Passed { get; private set; }
		public static string Reason { get; private set; }
		static void Require(bool ready, string reason) { if(!ready) throw new InvalidOperationException(reason); }
		public static System.Collections.IEnumerator Capture(CollectorStage stage, bool host, bool localWinner, int mode, int emote)
		{
			yield break;
		}
		public static void Finish(bool passed, string reason)
		{
			// Passed and Reason are stored before the Requested check, so callers can read the
			// outcome even when no receipt is written.
			Passed=passed; Reason=reason; if(!Requested)return;
			string app = Environment.GetEnvironmentVariable(eei.bLA());
			// The receipt goes to a fixed file name inside the directory named by an environment
			// variable. A null variable makes Path.Combine throw. frames.ToArray takes a snapshot
			// of the list.
			System.IO.File.WriteAllText(System.IO.Path.Combine(app, eei.bLa()), JsonUtility.ToJson(new Receipt{
				capability=eei.bLB(),result=passed?eei.bLC():eei.bLb(),reason=reason,platform=Application.platform.ToString(),version=Application.version,relay=true,
				accountRewards=false,persistentProgression=false,frames=frames.ToArray()},true));
		}
	}
	public sealed class SkyRingLapClock
	{
		public bool Running { get; private set; }
		public int FinishGate { get; private set; }
		public float StartedAt { get; private set; }
		int previous;
		public void Reset() { Running=false; previous=FinishGate=0; }
		public float Advance(int passed, float now)
		{
			// Any bad input resets and returns 0: a non-finite or negative time, time going
			// backwards during a run, a falling gate count, a jump of more than 8 gates in one
			// call, or a count below 1.
			if(!float.IsFinite(now) || now<0 || Running && now<StartedAt || passed<previous || passed-previous>8 || passed<1) { Reset(); return 0; }
			var first = previous==0; previous=passed;
			// The first valid call starts timing and sets the finish at gate 251, 250 gates past
			// the first one.
			if(first) { Running=true; StartedAt=now; FinishGate=251; return 0; }
			if(!Running || passed<FinishGate) return 0;
			// For example, a run starts at gate 1 at time 10 and reaches 251 at time 70. This
			// returns 60, restarts timing at 70 and moves the finish to 501.
			float proof=now-StartedAt; StartedAt=now; FinishGate+=250;
			return proof>0 && float.IsFinite(proof) ? proof : 0;
		}
	}
	[Serializable] sealed class SkyCourseRequest { public string scheme, configurationHash; public int configurationVersion, recordSet=4, courseVersion=1; }
	[Serializable] sealed class SkySavedReply { public bool saved; }
	[Serializable] sealed class SkyAttemptReply { public string attempt; }
	/// <summary>
	/// The default of 250 gates matches the 250-gate step between finishes in SkyRingLapClock.
	/// </summary>
	[Serializable] sealed class SkyFinishRequest { public string attempt; public int gates=250; public float score; }
}
