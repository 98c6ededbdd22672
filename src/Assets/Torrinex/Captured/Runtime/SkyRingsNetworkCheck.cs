/*
 * Exercises ring-course flight over the network as a coroutine run on both host and client of an
 * online room, folding every check into one pass flag. With gravity zeroed, the host places both
 * flyers at rings 35 and 110 and the ember at the chest with drained energy, then each side waits
 * for the pass counts to match. The client then requests a practice recall, and both sides check
 * the second flyer's reset while the first flyer stays at 35 and can still advance to 36. Finally
 * the client leaves, the host waits to go offline, and the process exits with code 0 on pass or 1
 * on fail.
 */
using System.Collections;
using UnityEngine;

namespace Torrinex
{
	static class SkyRingsNetworkCheck
	{
		public static IEnumerator Run(OnlineRoom room, bool host)
		{
			var world = room.World;
			var wizard = world.Wizard;
			var second = world.Second;
			var ember = world.Ember;
			// With all four gravities at zero, bodies stay where the host resets them instead of
			// falling away from the rings.
			world.tuning.freestyleGravity = world.tuning.gravity = world.tuning.releasedFallGravity = world.tuning.emberGravity = 0f;
			var ok = room.FreePlay && world.Trials.FreePlay && !world.Trials.Arena;
			var chest = TrialChamber.Origin + new Vector3(0f, 2f, 0f);
			if (host)
			{
				wizard.ResetTo(TrialChamber.Origin + SkyRingCourse.Centre(35) - SkyRingCourse.Forward(35) * 2f - Vector3.up * 0.85f);
				wizard.SkyFlight.Restore(35);
				second.ResetTo(TrialChamber.Origin + SkyRingCourse.Centre(110) - SkyRingCourse.Forward(110) * 2f - Vector3.up * 0.85f);
				second.SkyFlight.Restore(110);
				ember.Teleport(chest, Vector3.zero);
				// Draining 80% of capacity makes the later refill check meaningful.
				ember.SpendEnergyOf(second, world.tuning.ConcentrationCapacity * 0.8f);
			}
			var window = Object.FindFirstObjectByType<SkyRingWindow>();
			var until = Time.realtimeSinceStartup + 25f;
			// Real time is used, so a changed timeScale does not stretch the 25-second limit.
			while (Time.realtimeSinceStartup < until && (wizard.SkyFlight.Passed != 35 || second.SkyFlight.Passed != 110))
				yield return null;
			ok &= wizard.SkyFlight.Passed == 35 && second.SkyFlight.Passed == 110;
			if (window != null)
			{
				window.Show(world.LocalWizard);
				// The window must hold 20 children, and the first must sit at the local player's
				// ring: 35 on the host, 110 on the client.
				ok &= window.transform.childCount == 20 && Vector3.Distance(window.transform.GetChild(0).localPosition, SkyRingCourse.Centre(host ? 35 : 110)) < 0.01f;
			}
			else ok = false;
			Debug.Log($"SkyRingsNetworkCheck[{host}]: completed={ok} wizardPassed={wizard.SkyFlight.Passed} secondPassed={second.SkyFlight.Passed}");
			// Only the client asks for the recall; the host sees its effects through sync.
			if (!host)
				room.RequestPracticeRecall();
			until = Time.realtimeSinceStartup + 25f;
			while (Time.realtimeSinceStartup < until && second.SkyFlight.Passed != 0)
				yield return null;
			ok &= second.SkyFlight.Passed == 0 && wizard.SkyFlight.Passed == 35;
			ok &= Vector3.Distance(second.transform.position, world.Trials.PracticeFlightStart) < 1f;
			ok &= ember.EnergyOf(second) >= world.tuning.ConcentrationCapacity - 0.05f;
			ok &= Vector3.Distance(ember.Body.position, chest) < 0.4f;
			if (!host && window != null)
			{
				window.Show(second);
				ok &= Vector3.Distance(window.transform.GetChild(0).localPosition, SkyRingCourse.Centre(0)) < 0.01f;
			}
			Debug.Log($"SkyRingsNetworkCheck[{host}]: fallback={ok} wizardPassed={wizard.SkyFlight.Passed} secondPassed={second.SkyFlight.Passed} energy={ember.EnergyOf(second)}");
			if (host)
			{
				// Starting 0.15 before ring 35 and lunging forward at 12 carries the flyer through
				// it, so its count becomes 36.
				wizard.ResetTo(TrialChamber.Origin + SkyRingCourse.Centre(35) - SkyRingCourse.Forward(35) * 0.15f - Vector3.up * 0.85f);
				wizard.Lunge(SkyRingCourse.Forward(35) * 12f);
			}
			until = Time.realtimeSinceStartup + 15f;
			while (Time.realtimeSinceStartup < until && wizard.SkyFlight.Passed != 36)
				yield return null;
			ok &= wizard.SkyFlight.Passed == 36 && second.SkyFlight.Passed == 0;
			if (host)
				wizard.ResetTo(TrialChamber.Origin + SkyRingCourse.Centre(36) - SkyRingCourse.Forward(36) * 2f - Vector3.up * 0.85f);
			Debug.Log($"SkyRingsNetworkCheck[{host}]: recall={ok} wizardPassed={wizard.SkyFlight.Passed} secondPassed={second.SkyFlight.Passed}");
			if (host)
			{
				until = Time.realtimeSinceStartup + 20f;
				// Waits up to 20 seconds for the client's departure to take the room offline.
				while (room.Phase != RoomPhase.Offline && Time.realtimeSinceStartup < until)
					yield return null;
				ok &= room.Phase == RoomPhase.Offline;
			}
			else
			{
				var leaving = room.Leave("");
				while (!leaving.IsCompleted)
					yield return null;
			}
			Debug.Log("SkyRingsNetworkCheck: " + (ok ? "RESULT=PASS" : "RESULT=FAIL") + " running Skies and individual free-flight recall across the network");
			Application.Quit(ok ? 0 : 1);
		}
	}
}
