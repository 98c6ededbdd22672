/*
 * Runs scripted multiplayer checks as coroutines against a live OnlineRoom and its Courtyard. Each
 * public Run routine drives one scenario: a timed duel or four-seat team match, a departure check,
 * a six-seat party room, a friend hangout, or party chat across a room change. It waits on
 * real-time deadlines or polled conditions, folds every assertion into a local pass flag through
 * Check, and reports the outcome with NetworkLaunch.Finish. Two processes run the same routine,
 * one as host or leader and one as guest or follower, so the waits on one side decide what the
 * other side sees. Guests drive their wizard through a virtual Gamepad or WizardInput.Feed. Shot
 * and RenderShot write PNG frames only when an environment variable names a directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torrinex
{
	internal static class TeamNetworkCheck
	{
		/// <summary>
		/// Puts the string returned by caa.eei.aLG() in front of every message, so all lines from
		/// these checks share one prefix in the Unity log.
		/// </summary>
		private static void Log(string message)
		{
			Debug.Log(caa.eei.aLG() + message);
		}

		/// <summary>
		/// Only SelectedTitle is readable, so this moves focus onto each row in turn to collect
		/// every title, then returns focus to the row that was selected before. With RowCount 0 it
		/// returns an empty array and only refocuses the old selection.
		/// </summary>
		private static string[] MenuTitles(GameMenu menu)
		{
			System.Collections.Generic.List<string> titles = new System.Collections.Generic.List<string>();
			int selection = menu.Selection;
			for (int i = 0; i < menu.RowCount; i++)
			{
				menu.Focus(i, false);
				titles.Add(menu.SelectedTitle);
			}
			menu.Focus(selection, false);
			return titles.ToArray();
		}

		/// <summary>
		/// A parked wizard counts as inactive. For example, four seats with seat 3 parked gives 3.
		/// </summary>
		private static int ActiveWizards(Courtyard courtyard)
		{
			int count = 0;
			foreach (WizardMotor wizard in courtyard.Wizards)
			{
				if (!wizard.Parked)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Checks the other seat of a two-seat room: it must be visible before the match concludes,
		/// then parked with no visible renderers afterwards. The room must also leave cleanly and
		/// the menu world must come back.
		/// </summary>
		public static IEnumerator RunDeparture(OnlineRoom room)
		{
			Courtyard courtyard = room.World;
			// Assumes seats 0 and 1 only: local seat 0 gives loser seat 1, and local seat 1 gives
			// loser seat 0.
			int loserSeat = 1 - room.LocalSeat;
			WizardMotor loser = courtyard.Wizards[loserSeat];
			// Passing true includes inactive children. The same renderer set is then counted
			// before and after, even if objects are deactivated in between.
			Renderer[] loserRenderers = loser.GetComponentsInChildren<Renderer>(true);
			yield return new WaitForSecondsRealtime(1f);
			int visibleBefore = loserRenderers.Count(IsVisible);
			// Counts as shown only if at least one renderer passes IsVisible and the wizard is not
			// parked. Zero visible renderers fails the check even when the wizard is unparked.
			bool loserShown = visibleBefore > 0 && !loser.Parked;
			Log(caa.eei.CNZ() + loserShown.ToString() + caa.eei.CNz() + visibleBefore.ToString());
			// When the variable is unset or empty, no camera is created and no images or reports
			// are written. The visibility checks still run.
			string shotDir = Environment.GetEnvironmentVariable(caa.eei.CnA());
			Camera shotCamera = null;
			if (!string.IsNullOrEmpty(shotDir))
			{
				Directory.CreateDirectory(shotDir);
				// This is a separate, disabled camera that copies the local view's settings. It
				// renders only when RenderShot calls Render, and it sits at a fixed offset aimed
				// about 1.05 units above the loser's origin.
				shotCamera = new GameObject(caa.eei.Cna()).AddComponent<Camera>();
				shotCamera.CopyFrom(courtyard.LocalWizard.view.GetComponent<Camera>());
				shotCamera.enabled = false;
				shotCamera.fieldOfView = 42f;
				shotCamera.transform.position = loser.transform.position + new Vector3(3f, 2.6f, -5.5f);
				shotCamera.transform.LookAt(loser.transform.position + Vector3.up * 1.05f);
				RenderShot(shotCamera, shotDir, caa.eei.CnB());
				WriteRendererReport(shotDir, caa.eei.CnB(), loserRenderers);
			}
			Debug.Log(caa.eei.Cnb());
			// Polls each frame for up to 40 seconds of real time, so the timeout does not depend
			// on timeScale. Reaching the deadline without Concluded makes the next check fail.
			float until = Time.realtimeSinceStartup + 40f;
			while (!room.Concluded && Time.realtimeSinceStartup < until)
			{
				yield return null;
			}
			// The first result needs the earlier shown state, a concluded room, a finished match
			// and an active post-match phase, all at once.
			bool pass = loserShown && room.Concluded && courtyard != null && courtyard.Trials.Match.Finished && room.PostMatchActive;
			Log(caa.eei.CnC() + pass.ToString());
			// Waits two frames before recounting, so the after-count reflects state changed in the
			// frames just after conclusion.
			yield return null;
			yield return null;
			int visibleAfter = loserRenderers.Count(IsVisible);
			// The loser must be parked and every captured renderer must fail IsVisible. For
			// example, one particle renderer with live particles fails the check.
			bool loserHidden = loser != null && loser.Parked && visibleAfter == 0;
			pass &= loserHidden;
			Log(caa.eei.Cnc() + loserHidden.ToString() + caa.eei.BJF() + loserSeat.ToString() + caa.eei.CnD() + visibleBefore.ToString() + caa.eei.Cnd() + visibleAfter.ToString());
			if (shotCamera != null)
			{
				RenderShot(shotCamera, shotDir, caa.eei.CnE());
				WriteRendererReport(shotDir, caa.eei.CnE(), loserRenderers);
				UnityEngine.Object.Destroy(shotCamera.gameObject);
			}
			// Waits at most 15 seconds. A leave task still running at the deadline is not
			// IsCompletedSuccessfully, so left is false.
			Task leave = room.Leave(caa.eei.E());
			until = Time.realtimeSinceStartup + 15f;
			while (!leave.IsCompleted && Time.realtimeSinceStartup < until)
			{
				yield return null;
			}
			bool left = leave.IsCompletedSuccessfully && room.Phase == RoomPhase.Offline;
			pass &= left;
			Log(caa.eei.Cne() + left.ToString());
			Courtyard menuWorld = null;
			until = Time.realtimeSinceStartup + 30f;
			// Polls for up to 30 seconds for a Courtyard back at the menu: a menu with no session,
			// a wizard present, and configuration not loading.
			while (Time.realtimeSinceStartup < until)
			{
				menuWorld = UnityEngine.Object.FindFirstObjectByType<Courtyard>();
				if (menuWorld != null && menuWorld.Menu != null && !menuWorld.Menu.HasSession && menuWorld.Wizard != null && !GameMenu.ConfigurationLoading)
				{
					break;
				}
				yield return null;
			}
			// Re-evaluates after the loop, so a timeout ends up as false. It also requires that no
			// OnlineRoom is active any more.
			bool backHome = menuWorld != null && menuWorld.Menu != null && !menuWorld.Menu.HasSession && menuWorld.Wizard != null && !GameMenu.ConfigurationLoading && !OnlineRoom.Active;
			pass &= backHome;
			Log(caa.eei.CnF() + backHome.ToString());
			NetworkLaunch.Finish(pass, caa.eei.Cnf());
		}

		/// <summary>
		/// A renderer counts as visible only if it is non-null, enabled, active in the hierarchy
		/// and not forced off. After that, type-specific rules apply. Any other renderer type
		/// passes once these general tests pass.
		/// </summary>
		private static bool IsVisible(Renderer renderer)
		{
			if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.forceRenderingOff)
			{
				return false;
			}
			if (renderer is ParticleSystemRenderer)
			{
				// The lifted comparison gives false when the ParticleSystem is missing, because
				// null > 0 is false. So particle renderers need at least one live particle.
				return renderer.GetComponent<ParticleSystem>()?.particleCount > 0;
			}
			if (renderer is LineRenderer line)
			{
				// Line and trail renderers need at least two points to draw anything. An empty or
				// single-point trail counts as hidden.
				return line.positionCount > 1;
			}
			TrailRenderer trail = renderer as TrailRenderer;
			return trail == null || trail.positionCount > 1;
		}

		private static void WriteRendererReport(string dir, string name, Renderer[] renderers)
		{
			// The first line is the string from caa.eei.bmE(). Each renderer adds one line, and
			// null entries get the caa.eei.bmF() text.
			System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string> { caa.eei.bmE() };
			foreach (Renderer renderer in renderers)
			{
				// caa.eei.cz() separates the fields, so any occurrence of it in a renderer's name
				// is first replaced with caa.eei.BRK(). That keeps the field count per line fixed.
				lines.Add(renderer == null ? caa.eei.bmF() : renderer.name.Replace(caa.eei.cz(), caa.eei.BRK()) + caa.eei.cz() + renderer.GetType().Name + caa.eei.bme() + renderer.enabled.ToString() + caa.eei.cz() + renderer.gameObject.activeInHierarchy.ToString() + caa.eei.cz() + IsVisible(renderer).ToString());
			}
			// WriteAllLines replaces any earlier file with the same name. The before and after
			// reports use different name arguments, so they do not collide.
			File.WriteAllLines(Path.Combine(dir, name + caa.eei.bmf()), lines);
		}

		/// <summary>
		/// Renders the camera once into a 1280x720 sRGB texture with 24-bit depth and 4x MSAA, then
		/// saves it as a PNG.
		/// </summary>
		private static void RenderShot(Camera camera, string dir, string name)
		{
			RenderTexture target = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 4 };
			target.Create();
			// Saves the camera's own target and the global active texture before changing them, so
			// the finally block can put both back.
			RenderTexture previousTarget = camera.targetTexture;
			RenderTexture previousActive = RenderTexture.active;
			Texture2D image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
			try
			{
				camera.targetTexture = target;
				camera.Render();
				// ReadPixels reads from RenderTexture.active, so the target has to be made active
				// before the copy.
				RenderTexture.active = target;
				image.ReadPixels(new Rect(0f, 0f, 1280f, 720f), 0, 0);
				image.Apply();
				File.WriteAllBytes(Path.Combine(dir, name + caa.eei.BCJ()), image.EncodeToPNG());
			}
			finally
			{
				camera.targetTexture = previousTarget;
				RenderTexture.active = previousActive;
				UnityEngine.Object.Destroy(image);
				target.Release();
				UnityEngine.Object.Destroy(target);
			}
		}

		/// <summary>
		/// Runs a match on a timeline where every step is tied to seconds since start, and host and
		/// guest run the same schedule. A two-seat room plays a duel. More seats count as team
		/// mode, which indexes seats 0 through 3, so team mode needs four seats.
		/// </summary>
		public static IEnumerator Run(OnlineRoom room, bool host)
		{
			bool pass = true;
			Courtyard courtyard = room.World;
			int seats = room.SeatCount;
			bool team = seats > 2;
			int localSeat = room.LocalSeat;
			int localTeam = room.LocalTeam;
			Log(caa.eei.CHW() + localSeat.ToString() + caa.eei.CHV() + localTeam.ToString() + caa.eei.CNL() + room.SeatCount.ToString());
			float start = Time.realtimeSinceStartup;
			Gamepad pad = null;
			if (!host)
			{
				// Only the guest creates a virtual pad and makes it Gamepad.current. Leave later
				// zeroes the pad and removes it.
				pad = InputSystem.AddDevice<Gamepad>();
				pad.MakeCurrent();
			}
			// Until returns as soon as the room goes inactive, so after a disconnect the remaining
			// steps run at once and their checks record failures.
			yield return Until(1f);
			float refZ = courtyard.Trials.ReleaseLineZ;
			if (team)
			{
				Check(caa.eei.CNl(), ArenaFields.OnlineAllowed(courtyard.Trials.Field));
			}
			// Every seat must be occupied by an unparked wizard, and the courtyard's seat count
			// must match the room's.
			Check(caa.eei.CNM(), courtyard.Seats == seats && ActiveWizards(courtyard) == seats);
			Check(caa.eei.CNm(), courtyard.LocalSeat == localSeat && courtyard.LocalWizard == courtyard.Wizards[localSeat] && !courtyard.LocalWizard.Parked);
			bool sides = true;
			for (int seat = 0; seat < seats; seat++)
			{
				float z = courtyard.Wizards[seat].transform.position.z;
				// refZ splits the field. Seats whose Teams.TeamOf is non-zero must spawn beyond it
				// and team 0 seats before it. For example, with refZ 0 a team-1 wizard at z 5
				// passes and one at z -2 fails.
				sides &= ((Teams.TeamOf(seat) != 0) ? (z > refZ) : (z < refZ));
			}
			Check(caa.eei.CNN(), sides);
			Vector3[] spawns = new Vector3[seats];
			for (int i = 0; i < seats; i++)
			{
				spawns[i] = courtyard.Wizards[i].transform.position;
			}
			if (team)
			{
				// Seats 0 and 2, and seats 1 and 3, must spawn more than 8 units apart.
				Check(caa.eei.CNn(), Vector3.Distance(spawns[0], spawns[2]) > 8f && Vector3.Distance(spawns[1], spawns[3]) > 8f);
			}
			else
			{
				// In a duel, each spawn's x must be within 0.01 of the x of its own seat's
				// DuelGoal.
				Check(caa.eei.CNO(), Mathf.Abs(spawns[0].x - courtyard.Trials.DuelGoal(0).x) < 0.01f && Mathf.Abs(spawns[1].x - courtyard.Trials.DuelGoal(1).x) < 0.01f);
			}
			yield return Until(3.6f);
			// Between 3.6 and 5.2 seconds the guest holds the stick at (0.2, 1). The neutral state
			// queued afterwards releases it, giving about 1.6 seconds of input.
			if (!host)
			{
				InputSystem.QueueStateEvent(pad, new GamepadState
				{
					leftStick = new Vector2(0.2f, 1f)
				});
			}
			yield return Until(5.2f);
			if (!host)
			{
				InputSystem.QueueStateEvent(pad, default(GamepadState));
			}
			yield return Until(5.5f);
			// At 5.5 seconds the host checks that every seat except 0 moved more than one unit
			// from its spawn. The distances are logged with the format from caa.eei.bn().
			if (host)
			{
				bool allMoved = true;
				for (int seat = 1; seat < seats; seat++)
				{
					float distance = Vector3.Distance(spawns[seat], courtyard.Wizards[seat].transform.position);
					allMoved &= distance > 1f;
					Log(caa.eei.CHW() + seat.ToString() + caa.eei.CNo() + distance.ToString(caa.eei.bn()) + caa.eei.Cn());
				}
				Check(caa.eei.CNP(), allMoved);
			}
			yield return Until(6f);
			float scoredAt = -1f;
			float resetAt = -1f;
			// The reset counter is read before the ball is placed. A change after the score marks
			// when the round reset.
			uint round = courtyard.Trials.NetworkRoundReset;
			if (host)
			{
				// The host places the Ember two units out from goal 0 along the goal normal. The
				// second argument is the reversed normal scaled by 10.
				courtyard.Ember.Teleport(courtyard.Trials.DuelGoal(0) + courtyard.Trials.DuelGoalNormal(0) * 2f, -courtyard.Trials.DuelGoalNormal(0) * 10f);
				// Loops until 12 seconds have elapsed or the room drops. It records the first
				// frame that shows a score for side 0, and stops at the first counter change after
				// that.
				while (Elapsed() < 12f && OnlineRoom.Active)
				{
					if (scoredAt < 0f && courtyard.Trials.DuelScore[0] > 0)
					{
						scoredAt = Time.realtimeSinceStartup;
					}
					if (scoredAt > 0f && courtyard.Trials.NetworkRoundReset != round)
					{
						resetAt = Time.realtimeSinceStartup;
						break;
					}
					yield return null;
				}
				Check(caa.eei.CNp(), courtyard.Trials.DuelScore[0] == 1 && courtyard.Trials.DuelScore[1] == 0);
				// measured is the time from goal to reset, or -1 if either moment was missed. The
				// expected value is at least 3.5 seconds, with a 0.4-second tolerance. For
				// example, a tuning delay of 2 gives 3.5, so 3.7 passes and -1 fails.
				float measured = ((scoredAt > 0f && resetAt > 0f) ? (resetAt - scoredAt) : (-1f));
				Log(caa.eei.CNQ() + measured.ToString(caa.eei.Lf()) + caa.eei.CM());
				float expected = Mathf.Max(3.5f, courtyard.tuning.duelGoalResetDelay);
				Check(team ? caa.eei.CNR() : caa.eei.CNq(), Mathf.Abs(measured - expected) < 0.4f);
			}
			yield return Until(11.5f);
			// The guest confirms at 11.5 seconds that the host's goal reached it as 1 to 0.
			if (!host)
			{
				Check(caa.eei.CNr(), courtyard.Trials.DuelScore[0] == 1 && courtyard.Trials.DuelScore[1] == 0);
			}
			yield return Until(12f);
			// In a duel, the host waits until 15 seconds to confirm a finished match won by side
			// 0. The guest leaves at 12 seconds. Each role reports a different finish text.
			if (!team)
			{
				if (host)
				{
					yield return Until(15f);
					Check(caa.eei.CNs(), courtyard.Trials.Match.Finished && courtyard.Trials.Match.Winner == 0 && room.Concluded);
					yield return Leave(room, pad);
					NetworkLaunch.Finish(pass, caa.eei.CNT());
					yield break;
				}
				yield return Leave(room, pad);
				NetworkLaunch.Finish(pass, caa.eei.CNS());
				yield break;
			}
			// In team mode seat 3 leaves first, at 12 seconds. The others check at 14.5 seconds
			// that only its wizard is parked and the match is still playing.
			if (localSeat == 3)
			{
				yield return Leave(room, pad);
				NetworkLaunch.Finish(pass, caa.eei.CNt());
				yield break;
			}
			yield return Until(14.5f);
			Check(caa.eei.CNU(), courtyard.Wizards[3].Parked && ActiveWizards(courtyard) == 3);
			Check(caa.eei.CNu(), OnlineRoom.Playing && !courtyard.Trials.Match.Finished);
			if (host)
			{
				// Only the host checks the room's FieldMask, which must equal 7 at this point.
				Check(caa.eei.CNV(), room.FieldMask == 7);
			}
			yield return Until(15.5f);
			// Seat 1 leaves at 15.5 seconds. The remaining seats expect the match to have ended by
			// 18.5 seconds, won by side 0 with the room concluded.
			if (localSeat == 1)
			{
				yield return Leave(room, pad);
				NetworkLaunch.Finish(pass, caa.eei.CNv());
				yield break;
			}
			yield return Until(18.5f);
			Check(caa.eei.CNW(), courtyard.Trials.Match.Finished && courtyard.Trials.Match.Winner == 0 && room.Concluded);
			Log(caa.eei.CNw() + courtyard.Trials.DuelScore[0].ToString() + caa.eei.aGV() + courtyard.Trials.DuelScore[1].ToString() + caa.eei.CNX() + courtyard.Trials.Match.Winner.ToString() + caa.eei.CNx() + room.Phase.ToString());
			if (host)
			{
				// The host stays until 20 seconds, so the guests' leave and finish happen while it
				// is still in the room.
				yield return Until(20f);
			}
			yield return Leave(room, pad);
			NetworkLaunch.Finish(pass, host ? caa.eei.CNy() : caa.eei.CNY());

			// A failed check clears pass for the rest of the run but does not stop the script.
			// Every result is logged.
			void Check(string what, bool ok)
			{
				pass &= ok;
				Log(what + caa.eei.Bq() + ok.ToString());
			}

			float Elapsed()
			{
				return Time.realtimeSinceStartup - start;
			}

			// Waits until t seconds have passed since start, or stops early once OnlineRoom.Active
			// is false.
			IEnumerator Until(float t)
			{
				while (Elapsed() < t && OnlineRoom.Active)
				{
					yield return null;
				}
			}
		}

		/// <summary>
		/// Sets up a six-seat party room. The host picks the field, team size, bots, hoops and time
		/// of day, and the guest joins team 0. The script then checks play, bot motion, a goal
		/// replay and its skip vote, and two rounds of the post-match lobby.
		/// </summary>
		public static IEnumerator RunParty(OnlineRoom room, bool host)
		{
			bool pass = true;
			Gamepad pad = null;
			if (!host)
			{
				pad = InputSystem.AddDevice<Gamepad>();
				pad.MakeCurrent();
			}
			// The host waits for two ready players. The guest waits until its config, world and
			// ready flag exist. Both stop at 90 seconds.
			yield return WaitFor(() => room.Phase == RoomPhase.Waiting && (host ? room.ReadyCount >= 2 : room.Config != null && room.World != null && room.GuestReady), 90f);
			Check(caa.eei.BYY(), room.PartyRoom && room.SeatCount == 6);
			Check(caa.eei.COW(), room.Field == ArenaField.Forest);
			if (host)
			{
				yield return WaitFor(() => room.TeamPlayers(0) == 2, 20f);
				Check(caa.eei.COX(), room.TeamPlayers(0) == 2 && room.TeamPlayers(1) == 0);
				Check(caa.eei.COx(), room.CanChoosePartyField);
				room.SetPartyField(ArenaField.Kingdom);
				// Gives the field change half a second to reach the room's world before comparing
				// both field values.
				yield return new WaitForSecondsRealtime(0.5f);
				Check(caa.eei.COY(), room.Field == ArenaField.Kingdom && room.World.Trials.Field == ArenaField.Kingdom);
				// Waits again for both players on team 0, then applies the settings together. A
				// null PartyStartProblem a second later is taken as the room being able to start.
				yield return WaitFor(() => room.TeamPlayers(0) == 2, 10f);
				room.SetPartyTeamSize(2);
				room.SetPartyBots(2);
				room.SetPartyHoops(HoopMode.Trio);
				room.SetPartyTimeOfDay(TimeOfDay.Night);
				yield return new WaitForSecondsRealtime(1f);
				Check(caa.eei.COy(), room.PartyStartProblem == null);
				room.StartMatch();
			}
			else
			{
				yield return new WaitForSecondsRealtime(1f);
				// Asks for team 0 before the field switch. It asks again afterwards if the local
				// team is still not 0.
				if (room.LocalTeam != 0)
				{
					room.RequestTeam(0);
				}
				yield return WaitFor(() => room.Field == ArenaField.Kingdom && room.World.Trials.Field == ArenaField.Kingdom, 30f);
				Check(caa.eei.COw(), room.Field == ArenaField.Kingdom && room.World.Trials.Field == ArenaField.Kingdom);
				if (room.LocalTeam != 0)
				{
					room.RequestTeam(0);
				}
			}
			// If play has not started within 30 seconds, the script leaves and fails, appending
			// room.Error to the finish text.
			yield return WaitFor(() => OnlineRoom.Playing, 30f);
			if (!OnlineRoom.Playing)
			{
				yield return Leave(room, pad);
				NetworkLaunch.Finish(false, caa.eei.COZ() + room.Error);
				yield break;
			}
			Courtyard world = room.World;
			yield return new WaitForSecondsRealtime(1f);
			Check(caa.eei.COz(), ActiveWizards(world) == 4);
			Check(caa.eei.CoA(), world.Trials.Field == ArenaField.Kingdom);
			// The expected seat layout is: seats 1 and 3 are bots, and seat 2 is the human guest.
			// The host checks seat 2 is occupied, and the guest checks it sits in seat 2.
			Check(caa.eei.Coa(), room.SeatIsBot(1) && room.SeatIsBot(3) && !room.SeatIsBot(2));
			Check(caa.eei.CoB(), host ? room.SeatOccupied(2) : room.LocalSeat == 2);
			// Night has to show in the room setting, the world's day look, and PartyTimeOfDay
			// equal to 3.
			Check(caa.eei.Cob(), room.PartyHoops == HoopMode.Trio && world.Trials.Hoops == HoopMode.Trio && world.Trials.DuelTargets(0).Count == 3 && world.DayLook.time == TimeOfDay.Night && room.PartyTimeOfDay == 3);
			Vector3[] positions = new Vector3[4];
			for (int seat = 0; seat < 4; seat++)
			{
				positions[seat] = world.Wizards[seat].transform.position;
			}
			yield return new WaitForSecondsRealtime(2.6f);
			// The guest pushes the stick for 3 seconds, starting 2.6 seconds after the start
			// positions were recorded.
			if (!host)
			{
				InputSystem.QueueStateEvent(pad, new GamepadState
				{
					leftStick = new Vector2(0.2f, 1f)
				});
			}
			yield return new WaitForSecondsRealtime(3f);
			if (!host)
			{
				InputSystem.QueueStateEvent(pad, default(GamepadState));
			}
			// The host requires seats 1 to 3 to have moved more than one unit, then pauses its own
			// menu. The guest only logs its own distance but requires both bots to have moved.
			if (host)
			{
				bool allMoved = true;
				for (int seat = 1; seat < 4; seat++)
				{
					float distance = Vector3.Distance(positions[seat], world.Wizards[seat].transform.position);
					allMoved &= distance > 1f;
					Log(caa.eei.CoC() + seat.ToString() + (room.SeatIsBot(seat) ? caa.eei.Coc() : caa.eei.E()) + caa.eei.CNo() + distance.ToString(caa.eei.bn()) + caa.eei.Cn());
				}
				Check(caa.eei.CoD(), allMoved);
				world.Menu.Pause();
			}
			else
			{
				float guestDistance = Vector3.Distance(positions[2], world.Wizards[2].transform.position);
				Log(caa.eei.Cod() + guestDistance.ToString(caa.eei.bn()) + caa.eei.CoE());
				Check(caa.eei.Coe(), Vector3.Distance(positions[1], world.Wizards[1].transform.position) > 1f && Vector3.Distance(positions[3], world.Wizards[3].transform.position) > 1f);
			}
			// Takes a new snapshot, then sums each frame's step length for 3 seconds.
			// Back-and-forth motion adds up, even when the net displacement is small.
			float[] motion = new float[4];
			for (int seat = 0; seat < 4; seat++)
			{
				positions[seat] = world.Wizards[seat].transform.position;
			}
			float observeUntil = Now() + 3f;
			while (Now() < observeUntil)
			{
				for (int seat = 1; seat < 4; seat++)
				{
					Vector3 current = world.Wizards[seat].transform.position;
					motion[seat] += Vector3.Distance(positions[seat], current);
					positions[seat] = current;
				}
				yield return null;
			}
			if (host)
			{
				// While the host menu is paused, both bots must still travel more than 0.5 units
				// and their inputs must not be paused.
				Check(caa.eei.CoF(), motion[1] > 0.5f && motion[3] > 0.5f && !world.Wizards[1].input.Paused && !world.Wizards[3].input.Paused);
				world.Menu.Close();
			}
			// Turns goal replays on for the checks. Every bot is disabled and given zero input, so
			// no wizard moves during the scripted goal.
			GoalReplay.EnabledForChecks = true;
			GoalReplayPreference.Override = true;
			foreach (WizardMotor wizard in world.Wizards)
			{
				WizardBot bot = wizard.GetComponent<WizardBot>();
				if (bot != null)
				{
					bot.enabled = false;
					wizard.input.Feed(Vector2.zero, Vector2.zero, 0f, 0f, false, false, false, false, 0f, false, false, null);
				}
			}
			yield return null;
			yield return WaitFor(() => !world.Trials.KickoffActive, 10f);
			int scoreBefore = world.Trials.DuelScore[0];
			uint replayRound = world.Trials.NetworkRoundReset;
			if (host)
			{
				// Only the host places the Ember. The guest just waits up to 5 seconds for side
				// 0's score to rise.
				world.Ember.Teleport(world.Trials.DuelGoal(0) + world.Trials.DuelGoalNormal(0) * 2f, -world.Trials.DuelGoalNormal(0) * 10f);
			}
			yield return WaitFor(() => world.Trials.DuelScore[0] > scoreBefore, 5f);
			Check(caa.eei.Cof(), world.Trials.DuelScore[0] > scoreBefore);
			MatchExperience experience = world.GetComponent<MatchExperience>();
			Log(caa.eei.CoG() + scoreBefore.ToString() + caa.eei.bFx() + world.Trials.DuelScore[0].ToString() + caa.eei.Chd() + world.GoalReplays.State.ToString() + caa.eei.bol() + experience?.Recording?.frames.Count + caa.eei.Cog() + world.GoalReplays.LastError + caa.eei.BJd() + replayRound.ToString() + caa.eei.bFx() + world.Trials.NetworkRoundReset.ToString());
			yield return WaitFor(() => world.GoalReplays.Showing, 8f);
			Check(caa.eei.CoH(), world.GoalReplays.Showing);
			// The host votes to skip the replay. One second later the round must not have reset
			// yet, and no kickoff may be running.
			if (host)
			{
				world.GoalReplays.Skip();
			}
			yield return new WaitForSecondsRealtime(1f);
			Check(caa.eei.Coh(), world.Trials.NetworkRoundReset == replayRound && !world.Trials.KickoffActive);
			if (host)
			{
				// The host still sees the replay, with its own skip vote recorded and the label
				// starting with the text from caa.eei.aja().
				Check(caa.eei.CoI(), world.GoalReplays.Showing && world.GoalReplays.SkipVoted && world.GoalReplays.SkipLabel.StartsWith(caa.eei.aja()));
			}
			yield return WaitFor(() => world.Trials.NetworkRoundReset != replayRound, 12f);
			Check(caa.eei.Coi(), world.Trials.NetworkRoundReset != replayRound);
			if (host)
			{
				// The host ends the match with Match.Forfeit(0) and expects the post-match phase
				// within 2 seconds.
				world.Trials.Match.Forfeit(0);
				yield return new WaitForSecondsRealtime(2f);
				Check(caa.eei.CoJ(), room.PostMatchActive);
			}
			yield return WaitFor(() => room.PostMatchActive, 20f);
			// The epoch is recorded while post-match is active. The next match must raise it by
			// exactly 1.
			uint finishedEpoch = room.MatchEpoch;
			if (host)
			{
				// The host's pick must not start a match on its own. The epoch stays the same,
				// PostPick becomes 1, and one entry is waiting.
				room.PickNext(1);
				yield return new WaitForSecondsRealtime(1f);
				Check(caa.eei.Coj(), room.MatchEpoch == finishedEpoch && room.PostPick == 1 && room.PostLobby.Waiting.Length == 1);
			}
			else
			{
				yield return new WaitForSecondsRealtime(3f);
				Check(caa.eei.CoK(), room.PostMatchActive && room.MatchEpoch == finishedEpoch && room.PostPick == 1);
				// The guest sees the host's pick, then marks itself ready. That starts the next
				// match.
				room.SetPostReady(true);
			}
			yield return WaitFor(() => room.MatchEpoch != finishedEpoch && !world.Trials.Match.Finished, 30f);
			Check(caa.eei.Cok(), room.MatchEpoch == finishedEpoch + 1u);
			Check(caa.eei.CoL(), ActiveWizards(world) == 4);
			Check(caa.eei.Col(), room.SeatIsBot(1) && room.SeatIsBot(3));
			// After the restart, the ready flag and the pick are expected to be back at their
			// defaults.
			Check(caa.eei.CoM(), !room.PostReady && room.PostPick == 0);
			if (host)
			{
				yield return new WaitForSecondsRealtime(2f);
				room.ForfeitMatch();
			}
			yield return WaitFor(() => room.PostMatchActive, 20f);
			uint secondEpoch = room.MatchEpoch;
			// After the second forfeit the guest sees a rematch offer. It then waits for the lobby
			// to close and expects a two-line roster.
			if (!host)
			{
				yield return new WaitForSecondsRealtime(1.5f);
				Check(caa.eei.Com(), room.PostMatchActive && !room.PostLobbyClosed && room.CanPostRematch);
				yield return WaitFor(() => room.PostLobbyClosed, 30f);
				Check(caa.eei.ChY(), room.PostMatchActive && room.PostLobbyClosed && room.PostLobby.closedNote == caa.eei.vt());
				Check(caa.eei.CoN(), room.PostLobby.PartyStatus(caa.eei.Con(), false) == caa.eei.vt());
				Check(caa.eei.CoO(), room.PostLobby.Roster.Split('\n').Length == 2);
				yield return new WaitForSecondsRealtime(1f);
				yield return Leave(room, pad);
				NetworkLaunch.Finish(pass, caa.eei.Coo());
				yield break;
			}
			yield return new WaitForSecondsRealtime(2f);
			// The host picks twice. After the first pick the epoch is unchanged with one entry
			// waiting. After the second, the roster has two lines and contains the text from
			// caa.eei.bEn().
			room.PickNext(1);
			yield return new WaitForSecondsRealtime(2f);
			Check(caa.eei.CoP(), room.MatchEpoch == secondEpoch && room.PostLobby.Waiting.Length == 1);
			PostMatchLobby lobby = room.PostLobby;
			room.PickNext(1);
			Check(caa.eei.Cop(), lobby.Roster.Split('\n').Length == 2 && lobby.Roster.Contains(caa.eei.bEn()));
			yield return WaitFor(() => room.MatchEpoch != secondEpoch && !world.Trials.Match.Finished, 30f);
			// The match started without the guest must leave seat 2 empty and keep seats 1 and 3
			// as bots.
			Check(caa.eei.ChN(), room.MatchEpoch == secondEpoch + 1u && !room.SeatOccupied(2) && room.SeatIsBot(1) && room.SeatIsBot(3));
			yield return new WaitForSecondsRealtime(2f);
			world.Trials.Match.Forfeit(0);
			yield return WaitFor(() => room.PostMatchActive, 20f);
			yield return Leave(room, pad);
			NetworkLaunch.Finish(pass, caa.eei.CoQ());

			void Check(string what, bool ok)
			{
				pass &= ok;
				Log(what + caa.eei.Bq() + ok.ToString());
			}

			float Now()
			{
				return Time.realtimeSinceStartup;
			}

			// Stops on the condition, on the timeout, or when OnlineRoom.Active turns false,
			// whichever comes first.
			IEnumerator WaitFor(Func<bool> until, float seconds)
			{
				float end = Now() + seconds;
				while (!until() && Now() < end && OnlineRoom.Active)
				{
					yield return null;
				}
			}
		}

		/// <summary>
		/// Saves a 1600x900 PNG of the local view with the menu and name-tag canvases included. It
		/// does nothing without a directory, without a world, or on a null graphics device.
		/// </summary>
		private static void Shot(Courtyard world, string name)
		{
			string dir = Environment.GetEnvironmentVariable(caa.eei.bLA());
			if (string.IsNullOrEmpty(dir) || world == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
			{
				return;
			}
			Canvas menuCanvas = world.Menu.Canvas;
			Camera camera = world.LocalWizard.view.GetComponent<Camera>();
			RenderMode menuMode = menuCanvas.renderMode;
			Camera menuCamera = menuCanvas.worldCamera;
			RenderTexture previousTarget = camera.targetTexture;
			RenderTexture target = new RenderTexture(1600, 900, 24) { antiAliasing = 4 };
			target.Create();
			camera.targetTexture = target;
			// An overlay canvas does not draw into a camera target. So the active menu canvas, and
			// the name tags if enabled, are moved temporarily to camera space on the capture
			// camera.
			if (menuCanvas.gameObject.activeInHierarchy)
			{
				menuCanvas.renderMode = RenderMode.ScreenSpaceCamera;
				menuCanvas.worldCamera = camera;
				menuCanvas.planeDistance = 0.5f;
			}
			Canvas tags = world.GetComponentInChildren<PlayerNameTags>()?.Canvas;
			RenderMode tagsMode = tags != null ? tags.renderMode : RenderMode.ScreenSpaceOverlay;
			if (tags != null && tags.enabled)
			{
				tags.renderMode = RenderMode.ScreenSpaceCamera;
				tags.worldCamera = camera;
				tags.planeDistance = 0.6f;
				// Invokes the method named by caa.eei.bmG() on the name-tag component after the
				// switch.
				tags.GetComponentInParent<PlayerNameTags>().SendMessage(caa.eei.bmG());
			}
			Canvas.ForceUpdateCanvases();
			camera.Render();
			// The camera renders twice after the canvas update. Only the second frame stays in the
			// texture that is read back.
			camera.Render();
			// The tags canvas is restored right after rendering. The menu canvas mode and camera
			// are restored after the PNG is written.
			if (tags != null)
			{
				tags.renderMode = tagsMode;
				tags.worldCamera = null;
			}
			RenderTexture previousActive = RenderTexture.active;
			RenderTexture.active = target;
			Texture2D image = new Texture2D(1600, 900, TextureFormat.RGB24, false);
			image.ReadPixels(new Rect(0f, 0f, 1600f, 900f), 0, 0);
			image.Apply();
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(Path.Combine(dir, name + caa.eei.BCJ()), image.EncodeToPNG());
			RenderTexture.active = previousActive;
			camera.targetTexture = previousTarget;
			menuCanvas.renderMode = menuMode;
			menuCanvas.worldCamera = menuCamera;
			UnityEngine.Object.Destroy(image);
			target.Release();
			UnityEngine.Object.Destroy(target);
			Log(caa.eei.bmg() + name);
		}

		/// <summary>
		/// The leader and follower become friends, meet in a hangout, and switch several times
		/// between the hangout and party matches. Each switch must reuse the same Courtyard and
		/// finish within a time limit.
		/// </summary>
		public static IEnumerator RunHangout(OnlineRoom room, bool leader, string friendName)
		{
			bool pass = true;
			PartyService party = PartyService.Instance;
			if (party == null)
			{
				NetworkLaunch.Finish(false, caa.eei.CHf());
				yield break;
			}
			// Before making friends, both sides wait up to 60 seconds for a Courtyard sitting at
			// the menu with no session.
			yield return WaitFor(delegate
			{
				Courtyard courtyard = UnityEngine.Object.FindFirstObjectByType<Courtyard>();
				return courtyard != null && courtyard.Menu != null && !courtyard.Menu.HasSession && !GameMenu.ConfigurationLoading;
			}, 60f);
			PartyService.Friend other = null;
			yield return PartyMatchCheck.Befriend(party, leader, friendName, ok => pass &= ok, f => other = f);
			if (other == null)
			{
				NetworkLaunch.Finish(false, caa.eei.CHG());
				yield break;
			}
			// The follower saves this skin later, and the leader waits until it arrives as
			// RemoteMatchSkin.
			WizardSkin testSkin = new WizardSkin(123, 45, 67);
			if (leader)
			{
				Task<string> invite = party.InviteFriend(other);
				yield return Await(invite);
				Log(caa.eei.CHg() + invite.Result);
				yield return WaitFor(() => InHangout() && room.IsHost, 90f);
				Check(caa.eei.CnV(), InHangout() && room.IsHost);
				yield return WaitFor(() => room.ReadyCount == 2, 150f);
				Check(caa.eei.Cnv(), room.ReadyCount == 2);
				// In the leader's room, seat 1 belongs to the follower. The follower feeds forward
				// input for 4 seconds, which must carry that wizard more than two units.
				int seat = 1;
				yield return WaitFor(() => room.World != null && room.World.Seats > seat && !room.World.Wizards[seat].Parked, 20f);
				Check(caa.eei.CnW(), room.World != null && !room.World.Wizards[seat].Parked);
				Vector3 start = room.World.Wizards[seat].transform.position;
				yield return WaitFor(() => Vector3.Distance(start, room.World.Wizards[seat].transform.position) > 2f, 40f);
				Check(caa.eei.Cnw(), Vector3.Distance(start, room.World.Wizards[seat].transform.position) > 2f);
				Shot(room.World, caa.eei.CnX());
				room.World.Menu.Close();
				yield return new WaitForSecondsRealtime(0.5f);
				Shot(room.World, caa.eei.Cnx());
				yield return WaitFor(() => room.RemoteMatchSkin.Equals(testSkin), 40f);
				Check(caa.eei.CnY(), room.RemoteMatchSkin.Equals(testSkin));
				yield return new WaitForSecondsRealtime(3f);
				// Captured once, this world is compared after every switch. Party rooms and the
				// hangout must keep the same Courtyard instance.
				Courtyard hangoutWorld = room.World;
				float began = Now();
				// Each switch is timed from just before the call. A party room must be ready
				// within 10 seconds with both players on team 0 and team size 2.
				party.StartPartyMatch(PartyPreset.None, false);
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && !room.Hangout && room.IsHost && room.ReadyCount == 2, 60f);
				float duration = Now() - began;
				Check(caa.eei.Cny(), OnlineRoom.Active && room.PartyRoom && !room.Hangout && room.ReadyCount == 2);
				Check(caa.eei.CnZ(), room.World == hangoutWorld && OnlineRoom.Active);
				Check(caa.eei.Cnz() + duration.ToString(caa.eei.bn()) + caa.eei.Cnq(), duration < 10f);
				Check(caa.eei.COA(), room.TeamPlayers(0) == 2 && room.TeamPlayers(1) == 0);
				Check(caa.eei.COa() + room.PartyTeamSize.ToString() + caa.eei.bf() + room.PartyTeamSize.ToString() + caa.eei.COB(), room.PartyTeamSize == 2);
				// Waits one frame so the menu can update its page and selection before they are
				// read.
				yield return null;
				Check(caa.eei.COb() + room.World.Menu.SelectedTitle + caa.eei.Pc(), room.World.Menu.Page == MenuPage.Room && room.World.Menu.SelectedTitle == caa.eei.JT());
				Check(caa.eei.COC(), room.PartyMissing().Count == 0 && room.PartyStartProblem == caa.eei.COc());
				yield return new WaitForSecondsRealtime(8f);
				Shot(room.World, caa.eei.COD());
				began = Now();
				party.BackToHangout();
				yield return WaitFor(() => InHangout() && room.ReadyCount == 2, 60f);
				duration = Now() - began;
				Check(caa.eei.COd(), InHangout() && room.ReadyCount == 2);
				Check(caa.eei.COE() + duration.ToString(caa.eei.bn()) + caa.eei.Cnq(), room.World == hangoutWorld && duration < 10f);
				Check(caa.eei.COe(), room.World.Menu.Page == MenuPage.Home);
				yield return new WaitForSecondsRealtime(3f);
				// With true as the second argument, the checks expect a waiting room with one
				// player per team and team size 1.
				party.StartPartyMatch(PartyPreset.None, true);
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && !room.Hangout && room.ReadyCount == 2 && room.TeamPlayers(1) == 1, 30f);
				yield return new WaitForSecondsRealtime(1f);
				Check(caa.eei.COF(), room.Phase == RoomPhase.Waiting && room.TeamPlayers(0) == 1 && room.TeamPlayers(1) == 1 && room.PartyTeamSize == 1);
				Check(caa.eei.COf() + room.PartyStartProblem + caa.eei.Pc(), room.PartyStartProblem == null && room.World.Menu.Page == MenuPage.Room);
				// Checks that a hoop change applies, then sets hoops back to Standard before
				// returning to the hangout.
				room.SetPartyHoops(HoopMode.Pendulum);
				yield return new WaitForSecondsRealtime(0.5f);
				Check(caa.eei.COG(), room.PartyHoops == HoopMode.Pendulum);
				room.SetPartyHoops(HoopMode.Standard);
				party.BackToHangout();
				yield return WaitFor(() => InHangout() && room.ReadyCount == 2, 60f);
				(PartyPreset preset, int teamSize, bool bots)[] specs = new (PartyPreset, int, bool)[]
				{
					(PartyPreset.OneVsOne, 1, false),
					(PartyPreset.TogetherVsBots, 2, true)
				};
				// OneVsOne must give team size 1 with no bots and one player per team.
				// TogetherVsBots must give team size 2 with bots and both players on team 0.
				for (int i = 0; i < specs.Length; i++)
				{
					PartyPreset preset = specs[i].preset;
					int teamSize = specs[i].teamSize;
					bool bots = specs[i].bots;
					yield return new WaitForSecondsRealtime(4f);
					began = Now();
					party.StartPartyMatch(preset, false);
					yield return WaitFor(() => OnlineRoom.Playing && room.PartyRoom && !room.Hangout, 60f);
					duration = Now() - began;
					Check(preset.ToString() + caa.eei.COg() + duration.ToString(caa.eei.bn()) + caa.eei.CM(), OnlineRoom.Playing && room.PartyRoom && !room.Hangout && duration < 15f);
					Check(preset.ToString() + caa.eei.COH() + teamSize.ToString() + caa.eei.bf() + teamSize.ToString() + (bots ? caa.eei.bgG() : caa.eei.COh()), room.PartyTeamSize == teamSize && room.PartyBotsOn == bots);
					Check(preset.ToString() + caa.eei.COI() + (bots ? caa.eei.COJ() : caa.eei.COi()), room.TeamPlayers(0) == (bots ? 2 : 1) && room.TeamPlayers(1) == (bots ? 0 : 1));
					if (!bots)
					{
						TrialChamber trials = room.World.Trials;
						yield return WaitFor(() => !trials.KickoffActive, 8f);
						yield return new WaitForSecondsRealtime(0.5f);
						// With no bots, the leader awards side 0 a point once the kickoff is over.
						// Only wizard 0 may be cheering 0.4 seconds later.
						trials.AwardPointForChecks(0);
						yield return new WaitForSecondsRealtime(0.4f);
						Check(caa.eei.COj() + room.World.Wizards[0].appearance.Cheering.ToString() + caa.eei.COK() + room.World.Wizards[1].appearance.Cheering.ToString() + caa.eei.Pc(), room.World.Wizards[0].appearance.Cheering && !room.World.Wizards[1].appearance.Cheering);
					}
					yield return new WaitForSecondsRealtime(5f);
					Shot(room.World, caa.eei.COk() + preset.ToString());
					began = Now();
					party.BackToHangout();
					yield return WaitFor(() => InHangout() && room.ReadyCount == 2, 60f);
					duration = Now() - began;
					Check(caa.eei.COL() + preset.ToString() + caa.eei.COl() + duration.ToString(caa.eei.bn()) + caa.eei.CM(), InHangout() && room.ReadyCount == 2 && room.World == hangoutWorld && duration < 10f);
				}
				yield return new WaitForSecondsRealtime(4f);
				// Leaves the party, waits 15 seconds, then unfriends. Any room that is still
				// active is left last.
				yield return Await(party.LeaveParty());
				yield return new WaitForSecondsRealtime(15f);
				yield return PartyMatchCheck.Unfriend(party, other);
				if (OnlineRoom.Active)
				{
					yield return Await(room.Leave(caa.eei.E()));
				}
				NetworkLaunch.Finish(pass, caa.eei.COM());
			}
			else
			{
				// Without an invite within 90 seconds, the follower fails immediately.
				yield return WaitFor(() => party.PendingInvite != null, 90f);
				Check(caa.eei.CHJ(), party.PendingInvite != null);
				if (party.PendingInvite == null)
				{
					NetworkLaunch.Finish(false, caa.eei.CHj());
					yield break;
				}
				Task<string> accept = party.AcceptInvite();
				yield return Await(accept);
				Log(caa.eei.CHK() + accept.Result);
				yield return WaitFor(() => InHangout() && !room.IsHost && room.GuestReady, 150f);
				Check(caa.eei.COm(), InHangout() && !room.IsHost);
				Courtyard world = room.World;
				// Wizard 0 must appear unparked, with the menu open on the Home page, before the
				// follower takes control.
				yield return WaitFor(() => world != null && !world.Wizards[0].Parked, 20f);
				Check(caa.eei.CON(), world != null && !world.Wizards[0].Parked);
				Check(caa.eei.COn(), world.Menu.IsOpen && world.Menu.Page == MenuPage.Home);
				yield return new WaitForSecondsRealtime(2f);
				Shot(world, caa.eei.COO());
				world.Menu.Close();
				yield return null;
				WizardInput input = world.LocalInput;
				// With the synthetic binding, Feed supplies the input. Forward movement, with the
				// eighth argument set, is fed every frame for 4 seconds and then cleared.
				input.binding = InputBinding.Synthetic;
				float until = Now() + 4f;
				while (Now() < until)
				{
					input.Feed(new Vector2(0f, 1f), Vector2.zero, 0f, 0f, false, false, false, true, 0f, false, false, null);
					yield return null;
				}
				input.Feed(Vector2.zero, Vector2.zero, 0f, 0f, false, false, false, false, 0f, false, false, null);
				yield return new WaitForSecondsRealtime(0.5f);
				Shot(world, caa.eei.COo());
				WizardSkin.Save(testSkin);
				yield return new WaitForSecondsRealtime(2f);
				Courtyard hangoutWorld = room.World;
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && !room.Hangout && room.GuestReady, 150f);
				Check(caa.eei.COP(), OnlineRoom.Active && room.PartyRoom && !room.Hangout);
				Check(caa.eei.COp(), room.World == hangoutWorld && OnlineRoom.Active);
				yield return new WaitForSecondsRealtime(1.5f);
				Check(caa.eei.COQ(), room.LocalTeam == 0);
				Check(caa.eei.COq() + world.Menu.SelectedTitle + caa.eei.Pc(), world.Menu.Page == MenuPage.Room && world.Menu.SelectedTitle == caa.eei.sc());
				// At least one menu row title must start with the text from caa.eei.ni().
				// Collecting the titles moves the focus briefly.
				Check(caa.eei.COR(), world.Menu.RowCount > 0 && Array.Exists(MenuTitles(world.Menu), (string t) => t.StartsWith(caa.eei.ni())));
				Shot(world, caa.eei.COr());
				yield return WaitFor(() => InHangout() && room.GuestReady, 150f);
				Check(caa.eei.COS(), InHangout() && room.World == hangoutWorld);
				// The two rounds line up with the leader's OneVsOne and TogetherVsBots presets.
				// The leader's waiting-room round before them never reaches Playing, so the first
				// wait skips over it.
				bool[] rounds = new bool[] { false, true };
				for (int i = 0; i < rounds.Length; i++)
				{
					bool bots = rounds[i];
					yield return WaitFor(() => OnlineRoom.Playing && room.PartyRoom && !room.Hangout, 150f);
					Check(caa.eei.COs() + (bots ? caa.eei.COT() : caa.eei.PF()) + caa.eei.Sn(), OnlineRoom.Playing && room.PartyRoom && !room.Hangout);
					Check(caa.eei.COt() + (bots ? caa.eei.COJ() : caa.eei.COi()), room.LocalTeam == (bots ? 0 : 1));
					if (!bots)
					{
						yield return WaitFor(() => room.World.Trials.DuelScore[0] >= 1, 15f);
						yield return new WaitForSecondsRealtime(0.3f);
						StringBuilder cheering = new StringBuilder();
						for (int seat = 0; seat < room.World.Seats; seat++)
						{
							if (room.World.Wizards[seat].appearance.Cheering)
							{
								cheering.Append(' ').Append(seat);
							}
						}
						// Lists the cheering seats for the log. Wizard 0 must be cheering, and the
						// follower's own wizard must not be.
						Check(caa.eei.COU() + room.LocalSeat.ToString() + caa.eei.COu() + cheering.ToString() + caa.eei.Pc(), room.World.Trials.DuelScore[0] >= 1 && room.World.Wizards[0].appearance.Cheering && !room.World.Wizards[room.LocalSeat].appearance.Cheering);
					}
					yield return WaitFor(() => InHangout() && room.GuestReady, 150f);
					Check(caa.eei.COV() + (bots ? caa.eei.COT() : caa.eei.PF()), InHangout() && room.World == hangoutWorld);
				}
				// Waits until leadership passes to the follower after the leader leaves, or until
				// the follower is out of the party. It only leaves the party if still in one.
				yield return WaitFor(() => party.IsLeader || !party.InParty, 60f);
				yield return new WaitForSecondsRealtime(3f);
				if (party.InParty)
				{
					yield return Await(party.LeaveParty());
				}
				yield return PartyMatchCheck.Unfriend(party, other);
				if (OnlineRoom.Active)
				{
					yield return Await(room.Leave(caa.eei.E()));
				}
				NetworkLaunch.Finish(pass, caa.eei.COv());
			}

			void Check(string what, bool ok)
			{
				pass &= ok;
				Log(what + caa.eei.Bq() + ok.ToString());
			}

			// Counts only while OnlineRoom.InHangout is set and the room is in the Playing phase.
			bool InHangout()
			{
				return OnlineRoom.InHangout && room.Phase == RoomPhase.Playing;
			}

			float Now()
			{
				return Time.realtimeSinceStartup;
			}

			// Unlike RunParty's version, this keeps waiting while no room is active. It ends only
			// on the condition or the timeout.
			IEnumerator WaitFor(Func<bool> until, float seconds)
			{
				float end = Now() + seconds;
				while (!until() && Now() < end)
				{
					yield return null;
				}
			}

			// Polls until the task is done in any way, including faulted or cancelled. Reading
			// Result afterwards would rethrow a fault.
			IEnumerator Await(Task task)
			{
				while (!task.IsCompleted)
				{
					yield return null;
				}
			}
		}

		/// <summary>
		/// Makes the two players friends, forms a party, and checks that party chat works in both
		/// directions. It also checks the party survives the leader moving to a new room and that
		/// leadership passes when the leader leaves.
		/// </summary>
		public static IEnumerator RunFriends(OnlineRoom room, bool leader, string friendName)
		{
			bool pass = true;
			PartyService party = PartyService.Instance;
			if (party == null)
			{
				NetworkLaunch.Finish(false, caa.eei.CHf());
				yield break;
			}
			yield return WaitFor(delegate
			{
				Courtyard courtyard = UnityEngine.Object.FindFirstObjectByType<Courtyard>();
				return courtyard != null && courtyard.Menu != null && !courtyard.Menu.HasSession && !GameMenu.ConfigurationLoading;
			}, 60f);
			PartyService.Friend other = null;
			yield return PartyMatchCheck.Befriend(party, leader, friendName, ok => pass &= ok, f => other = f);
			if (other == null)
			{
				NetworkLaunch.Finish(false, caa.eei.CHG());
				yield break;
			}
			// The party channel must come up within 20 seconds, before any invite is sent.
			yield return WaitFor(() => party.ChannelUp, 20f);
			Check(caa.eei.CnG(), party.ChannelUp);
			if (leader)
			{
				yield return new WaitForSecondsRealtime(8f);
				// Mark writes wall-clock Unix milliseconds. Marks from the two machines can be
				// lined up even though their realtimeSinceStartup clocks differ.
				Mark(caa.eei.Cng());
				Task<string> invite = party.InviteFriend(other);
				yield return Await(invite);
				Log(caa.eei.CHg() + invite.Result);
				Check(caa.eei.CnH(), party.InParty && party.IsLeader);
				Check(caa.eei.Cnh(), party.PartyLive);
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && (room.Phase == RoomPhase.Waiting || room.Hangout) && !string.IsNullOrEmpty(room.Code), 60f);
				Check(caa.eei.CnI(), OnlineRoom.Active && room.PartyRoom && room.IsHost);
				yield return WaitFor(() => party.Members.Count == 2 && room.ReadyCount == 2, 120f);
				Check(caa.eei.Cni(), party.Members.Count == 2 && room.ReadyCount == 2);
				// Sending counts as a success only when SendPartyChat returns the same text as
				// caa.eei.E(). The reply must then arrive as CNJ from the friend's id.
				Check(caa.eei.CnJ(), party.SendPartyChat(caa.eei.CNK()) == caa.eei.E());
				yield return WaitFor(() => party.ChatLines.Any(m => m.text == caa.eei.CNJ() && m.player == other.id), 45f);
				Check(caa.eei.Cnj(), party.ChatLines.Any(m => m.text == caa.eei.CNJ() && m.player == other.id));
				yield return new WaitForSecondsRealtime(6f);
				// The leader leaves the current room and waits for a different room code. The
				// follower must follow, and the earlier chat line must still be in ChatLines.
				string first = room.Code;
				yield return Await(room.Leave(caa.eei.E()));
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && !string.IsNullOrEmpty(room.Code) && room.Code != first, 60f);
				Check(caa.eei.CnK(), OnlineRoom.Active && room.Code != first);
				yield return WaitFor(() => room.ReadyCount == 2, 120f);
				Check(caa.eei.Cnk(), room.ReadyCount == 2);
				Check(caa.eei.CnL(), party.ChatLines.Any(m => m.text == caa.eei.CNJ()));
				Check(caa.eei.Cnl(), party.SendPartyChat(caa.eei.CNk()) == caa.eei.E());
				yield return WaitFor(() => party.ChatLines.Any(m => m.text == caa.eei.CNj() && m.player == other.id), 45f);
				Check(caa.eei.CnM(), party.ChatLines.Any(m => m.text == caa.eei.CNj() && m.player == other.id));
				yield return new WaitForSecondsRealtime(3f);
				Mark(caa.eei.Cnm());
				yield return Await(party.LeaveParty());
				// After leaving the party, the chat history and pending state must be empty.
				Check(caa.eei.CnN(), !party.InParty);
				Check(caa.eei.Cnn(), party.ChatLines.Count == 0 && !party.ChatPending);
				yield return new WaitForSecondsRealtime(20f);
				yield return PartyMatchCheck.Unfriend(party, other);
				if (OnlineRoom.Active)
				{
					yield return Await(room.Leave(caa.eei.E()));
				}
				NetworkLaunch.Finish(pass, caa.eei.CnO());
			}
			else
			{
				yield return WaitFor(() => party.PendingInvite != null, 90f);
				if (party.PendingInvite != null)
				{
					Mark(caa.eei.Cno());
				}
				Check(caa.eei.CHJ(), party.PendingInvite != null);
				if (party.PendingInvite == null)
				{
					NetworkLaunch.Finish(false, caa.eei.CHj());
					yield break;
				}
				// Times from accepting the invite to being a ready guest in the party room, which
				// must take under 20 seconds.
				float began = Now();
				Task<string> accept = party.AcceptInvite();
				yield return Await(accept);
				Log(caa.eei.CHK() + accept.Result);
				Check(caa.eei.CnP(), party.InParty && !party.IsLeader);
				Check(caa.eei.Cnh(), party.PartyLive);
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && (room.Phase == RoomPhase.Waiting || room.Hangout) && room.GuestReady, 120f);
				Check(caa.eei.Cnp(), OnlineRoom.Active && room.PartyRoom && !room.IsHost);
				Check(caa.eei.CnQ() + (Now() - began).ToString(caa.eei.bn()) + caa.eei.Cnq(), Now() - began < 20f);
				yield return WaitFor(() => party.ChatLines.Any(m => m.text == caa.eei.CNK() && m.player == other.id), 45f);
				Check(caa.eei.CnR(), party.ChatLines.Any(m => m.text == caa.eei.CNK() && m.player == other.id));
				Check(caa.eei.Cnr(), party.SendPartyChat(caa.eei.CNJ()) == caa.eei.E());
				string first = room.Code;
				// The first wait ends once the old room is gone or its code has changed. The
				// second then waits for a ready guest seat in the new room.
				yield return WaitFor(() => !OnlineRoom.Active || room.Code != first, 60f);
				yield return WaitFor(() => OnlineRoom.Active && room.PartyRoom && room.Code != first && room.GuestReady, 120f);
				Check(caa.eei.CnS(), OnlineRoom.Active && room.Code != first);
				yield return WaitFor(() => party.ChatLines.Any(m => m.text == caa.eei.CNk() && m.player == other.id), 45f);
				Check(caa.eei.Cns(), party.ChatLines.Any(m => m.text == caa.eei.CNk() && m.player == other.id));
				Check(caa.eei.CnT(), party.SendPartyChat(caa.eei.CNj()) == caa.eei.E());
				// The follower expects to become leader within 90 seconds after the leader leaves.
				// It records a mark if this happens.
				yield return WaitFor(() => party.IsLeader, 90f);
				if (party.IsLeader)
				{
					Mark(caa.eei.Cnt());
				}
				Check(caa.eei.CnU(), party.IsLeader);
				yield return new WaitForSecondsRealtime(3f);
				yield return Await(party.LeaveParty());
				yield return PartyMatchCheck.Unfriend(party, other);
				if (OnlineRoom.Active)
				{
					yield return Await(room.Leave(caa.eei.E()));
				}
				NetworkLaunch.Finish(pass, caa.eei.Cnu());
			}

			void Check(string what, bool ok)
			{
				pass &= ok;
				Log(what + caa.eei.Bq() + ok.ToString());
			}

			float Now()
			{
				return Time.realtimeSinceStartup;
			}

			IEnumerator WaitFor(Func<bool> until, float seconds)
			{
				float end = Now() + seconds;
				while (!until() && Now() < end)
				{
					yield return null;
				}
			}

			IEnumerator Await(Task task)
			{
				while (!task.IsCompleted)
				{
					yield return null;
				}
			}

			void Mark(string what)
			{
				// Writes the caa.eei.BZU() prefix, the label, the text from caa.eei.Bq(), and the
				// current UTC time in Unix milliseconds.
				Debug.Log(caa.eei.BZU() + what + caa.eei.Bq() + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
			}
		}

		private static IEnumerator Leave(OnlineRoom room, Gamepad pad)
		{
			// Queues a neutral state before removing the pad, so no stick input stays held. The
			// leave task is then awaited with no timeout.
			if (pad != null)
			{
				InputSystem.QueueStateEvent(pad, default(GamepadState));
				InputSystem.RemoveDevice(pad);
			}
			Task leave = room.Leave(caa.eei.E());
			while (!leave.IsCompleted)
			{
				yield return null;
			}
		}
	}
}
