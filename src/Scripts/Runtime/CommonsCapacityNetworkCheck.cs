/*
 * Runs a multi-process batch-mode network check in which seven or twelve player processes
 * coordinate through marker files in a shared directory named on the command line. Guard checks
 * the flags and roster, then steps Run through Capture, which flattens nested coroutines and
 * aborts every process once any one writes the preparation-failed marker. Run moves through fixed
 * stages: seating in Commons, walking with a virtual gamepad, private concentration, recall, leave
 * and rejoin, a six-seat rotation ended by forfeit, return to Commons, and friend removal. After
 * each stage it logs JSON evidence, writes its own marker and waits for all ids. On failure,
 * FailureCleanup closes the party, room and friendships before NetworkLaunch.Finish reports the
 * outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PlayFab;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torrinex {
	internal static class CommonsCapacityNetworkCheck {
		private const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
		/// <summary>
		/// Reads a private instance field by reflection, so a renamed field makes GetField return
		/// null and the GetValue call throws instead of yielding a default.
		/// </summary>
		private static T Field<T>(object source,string name) {return (T)source.GetType().GetField(name,Private).GetValue(source);}
		internal static bool Requested=>Array.IndexOf(Environment.GetCommandLineArgs(),"-torrinexNetworkCommonsCapacity")>=0;
		/// <summary>
		/// Returns the token that follows the flag, or an empty string when the flag is absent or
		/// is the last argument.
		/// </summary>
		private static string Argument(string flag) {
			string[] args=Environment.GetCommandLineArgs(); int index=Array.IndexOf(args,flag);
			if(index<0||index+1>=args.Length) return string.Empty;
			return args[index+1];
		}
		/// <summary>
		/// Marker names are "commons-capacity-" plus a player id and stage, for example the id
		/// followed by "-walked", or a bare shared name such as "embers-displaced". Every process
		/// polls the same directory, so it must be shared by all of them.
		/// </summary>
		private static string BarrierPath(string name) {return Path.Combine(Argument("-torrinexNetworkBarrierDir"),"commons-capacity-"+name);}
		/// <summary>
		/// Only the file's existence matters to Signaled; the contents are never compared.
		/// </summary>
		private static void Signal(string name) {File.WriteAllText(BarrierPath(name),"ok");}
		private static bool Signaled(string name) {return File.Exists(BarrierPath(name));}
		/// <summary>
		/// Acts as a barrier: true only once every roster id has written its marker for this stage.
		/// </summary>
		private static bool AllSignaled(string[] ids,string stage) {return ids.All(id=>Signaled(id+"-"+stage));}
		/// <summary>
		/// Logs passing and failing results alike, so the log shows every checked label; the
		/// exception propagates up to Capture.
		/// </summary>
		private static void Assert(bool condition,string label) {
			Debug.Log("torrinex-network-capacity-assert:"+label+" = "+condition);
			if(!condition) throw new InvalidOperationException("capacity check failed: "+label);
		}
		/// <summary>
		/// True only when the room is not a direct connection, its manager exists and is listening,
		/// and the private relay handler reports Started; a null handler yields false through the
		/// ?.==true comparison.
		/// </summary>
		private static bool DirectTransport(OnlineRoom room) {return !room.DirectConnection&&room.Manager!=null&&room.Manager.IsListening&&Field<RelayOnlyNetworkHandler>(room,"relay")?.Started==true;}
		private static int ActiveMotors(Courtyard world) {return world.Wizards.Where(w=>!w.Parked).Count();}
		/// <summary>
		/// Used as the ready condition for Commons. The ready and active counts must equal count
		/// exactly, so after one departure the others wait on count-1.
		/// </summary>
		private static bool Commons(OnlineRoom room,int count)=>OnlineRoom.Playing&&room.Hangout&&room.WorldReady&&room.ReadyCount==count&&room.World?.PersonalCommons==true&&ActiveMotors(room.World)==count;
		/// <summary>
		/// Decodes the latest snapshots this process received into twelve motor states, using
		/// private fields of the simulation; the input-frame buffer is filled but discarded.
		/// </summary>
		private static NetworkMotorState[] SeatEnergy(NetworkSimulation simulation) {
			var motor=new NetworkMotorState[12]; var last=new NetworkInputFrame[12];
			NetworkWorldState world=Field<NetworkWorldState>(simulation,"latestWorld");
			NetworkWorldStateExtra three=Field<NetworkWorldStateExtra>(simulation,"latestThree");
			NetworkWorldStateExtra seventeen=Field<NetworkWorldStateExtra>(simulation,"latestSeventeen");
			NetworkSimulation.Unpack(world,three,seventeen,motor,last,Field<NetworkAdditionalSeats>(simulation,"latestAdditional"));
			return motor;
		}
		/// <summary>
		/// Counts foreign seats whose concentration is visible. A client inspects its own decoded
		/// snapshot. A host instead rebuilds, for each viewer seat, the state OnlineRoom.EnergyFor
		/// produces for that viewer, and sums the foreign seats not at -1. With twelve viewers each
		/// seeing no foreign value the result is 0; one visible seat for one viewer makes it 1.
		/// </summary>
		private static int LeakedEnergy(OnlineRoom room) {
			NetworkSimulation simulation=NetworkSimulation.Instance; Assert(simulation!=null,"test needs authoritative state");
			if(!room.IsHost) {
				// The local seat must still carry positive energy, proving the filter hid only
				// other seats.
				var local=SeatEnergy(simulation); Assert(local[room.LocalSeat].energy>0f,"client did not retain its own concentration passed from the room");
				return local.Where((m,seat)=>seat!=room.LocalSeat&&m.energy!=-1f).Count(); //NetworkSimulation reserves -1 for unoccupied seats.
			}
			int leaked=0;
			for(int viewer=0;viewer<room.SeatCount;viewer++) {
				NetworkWorldState world=OnlineRoom.EnergyFor(simulation.Latest,viewer,true,false);
				NetworkAdditionalSeats additional=default;
				// Seats 3 to 5 are filtered into the additional-seat block, while extras 1 and 2
				// fill Unpack's second and third state slots below.
				for(int seat=3;seat<6;seat++) additional.Set(seat,OnlineRoom.EnergyFor(simulation.LatestExtra(seat),viewer,true,false));
				var motor=new NetworkMotorState[12]; var last=new NetworkInputFrame[12];
				NetworkSimulation.Unpack(world,OnlineRoom.EnergyFor(simulation.LatestExtra(1),viewer,true,false),
					OnlineRoom.EnergyFor(simulation.LatestExtra(2),viewer,true,false),motor,last,additional);
				leaked+=motor.Where((m,seat)=>seat!=viewer&&m.energy!=-1f).Count(); //NetworkSimulation reserves -1 for unoccupied seats.
			}
			return leaked;
		}
		/// <summary>
		/// Writes one JSON evidence line per stage; ok is set to true because Record runs only
		/// after that stage's assertions have passed. Watchers log seat -1.
		/// </summary>
		private static void Record(string stage,OnlineRoom room,int count,int exposed=0) {
			Courtyard world=room.World;
			Debug.Log("torrinex-network-capacity-qa:"+JsonUtility.ToJson(new Evidence{stage=stage,player=PlayFabAccount.Instance.PlayerId,participants=count,physicalSeats=world.Seats,seat=room.IsWatcher?-1:room.LocalSeat,active=ActiveMotors(world),personalEmbers=world.SimulationEmberCount,configurationHash=world.ConfigurationHash,relay=DirectTransport(room),host=room.IsHost,watching=room.IsWatcher,otherEnergyExposed=exposed,ok=true}));
		}
		/// <summary>
		/// Polls once per frame against real time, so timeScale does not stretch the limit; a
		/// timeout throws, and Capture catches it.
		/// </summary>
		private static IEnumerator Wait(Func<bool> condition,string label,float seconds=90f) {
			float end=Time.realtimeSinceStartup+seconds; while(!condition()) { if(Time.realtimeSinceStartup>end) throw new InvalidOperationException("timed out waiting for "+label); yield return null; }
		}
		/// <summary>
		/// Waits up to 45 seconds, then requires successful completion, so a faulted or cancelled
		/// task fails the check as a timeout would.
		/// </summary>
		private static IEnumerator Await(Task task) {
			yield return Wait(()=>task.IsCompleted,"asynchronous network action",45f); Assert(task.IsCompletedSuccessfully,"asynchronous network action failed");
		}
		/// <summary>
		/// ids and names are parallel arrays. ids[0] is the leader, which invites, opens and stops
		/// the rotation and removes friends. The last id is the trailing player, which leaves,
		/// rejoins and requests the recall.
		/// </summary>
		public static IEnumerator Run(OnlineRoom room,string[] ids,string[] names) {
			Assert(Requested&&Application.isBatchMode&&(ids.Length==7||ids.Length==12),"reserved capacity route requires batch mode and a seven- or twelve-player roster");
			PartyService party=PartyService.Instance; string player=PlayFabAccount.Instance.PlayerId; bool leader=player==ids[0],trailing=player==ids[ids.Length-1]; int count=ids.Length;
			yield return Wait(()=>Commons(room,count),"requested full personal Commons room",180f);
			Courtyard world=room.World; Assert(DirectTransport(room)&&room.SeatCount==12&&world.Seats==12&&world.SimulationEmberCount==12&&!room.IsWatcher,"resident primary did not use the complete headcount");
			Assert(world.LocalWizard==world.Wizards[room.LocalSeat]&&world.LocalEmber.wizard==world.LocalWizard&&world.LocalWizard.view.emberTarget==world.LocalEmber.transform,"resident primary did not own and carry its projected ember");
			// Clients also require more than 30 received snapshots, so the later leak check
			// decodes real host data.
			if(!room.IsHost) yield return Wait(()=>room.ReceivedSnapshots>30,"twelve-seat snapshot stream",90f);
			Record("commons",room,count); Signal(player+"-commons");
			yield return Wait(()=>AllSignaled(ids,"commons"),"every participant seated in Commons",90f);
			world.Menu.Close();
			// A virtual gamepad made current feeds the game's input. The finally block removes it,
			// so a failed assertion does not leave the device attached.
			Gamepad primaryPad=InputSystem.AddDevice<Gamepad>();
			primaryPad.MakeCurrent();
			try {
				var beforePresence=world.Wizards.Select(w=>w.transform.position).ToArray();
				Signal(player+"-gamepad");
				// This barrier makes all processes push their sticks at the same time, so the host
				// sees every seat moving together.
				yield return Wait(()=>AllSignaled(ids,"gamepad"),"primary completion acknowledgement",90f);
				// Full forward stick for 2 seconds, a neutral state to stop, then 1 second to
				// settle; the body must have moved more than 0.7 units.
				InputSystem.QueueStateEvent(primaryPad,new GamepadState{leftStick=Vector2.up});
				yield return new WaitForSecondsRealtime(2f);
				InputSystem.QueueStateEvent(primaryPad,default(GamepadState));
				yield return new WaitForSecondsRealtime(1f);
				Assert(Vector3.Distance(beforePresence[room.LocalSeat],world.LocalWizard.transform.position)>.7f,"host primary forward command did not move its authoritative body");
				if(room.IsHost) {
					// Only the host checks every occupied seat, confirming that each process's
					// separate input reached the authoritative simulation.
					for(int seat=0;seat<12;seat++) if(room.SeatOccupied(seat)) Assert(Vector3.Distance(beforePresence[seat],world.Wizards[seat].transform.position)>.7f,"seat "+seat+" did not receive a distinct authoritative walking command");
				}
				beforePresence=null;
			} finally {
				if(primaryPad.added) InputSystem.RemoveDevice(primaryPad);
			}
			Record("walked",room,count); Signal(player+"-walked");
			yield return Wait(()=>AllSignaled(ids,"walked"),"every participant walked",90f);
			if(room.IsHost) {
				// The wait below expects freePlayInfiniteEnergy to read false after this call.
				// Each seat is then restored, reduced by a quarter of capacity, and given notice
				// value 100+seat, so seat 7 carries 107 and every process can recognise
				// seat-specific notices.
				room.SetCommonsOptions(false,false);
				for(int seat=0;seat<12;seat++) { Ember ember=world.Wizards[seat].ember; ember.RestoreConcentration(); ember.SpendEnergy(world.tuning.ConcentrationCapacity*0.25f); world.Trials.SetPersonalNotice(seat,1,100+seat); }
			}
			// All twelve notices must have replicated before the leak check samples state.
			yield return Wait(()=>!room.Config.freePlayInfiniteEnergy&&Enumerable.Range(0,12).All(seat=>world.Trials.PersonalNotice(seat).value==100+seat),"private notices with finite concentration",90f);
			yield return new WaitForSecondsRealtime(.3f);
			int leaked=LeakedEnergy(room); Assert(leaked==0,"foreign seat concentrations were exposed"); Assert(world.LocalEmber.EnergyOf(world.LocalWizard)>0f,"private request or quiet-cancel rebuild lost local concentration");
			Record("private",room,count,leaked); Signal(player+"-private");
			yield return Wait(()=>AllSignaled(ids,"private"),"every participant kept its concentration private",90f);
			// Finds the seat whose player name matches the last roster name. A missing name gives
			// -1 and fails, and so does seat 2; seat 8 passes.
			int recall=Array.FindIndex(Enumerable.Range(0,12).Select(room.PlayerName).ToArray(),n=>n==names[names.Length-1]); Assert(recall>=6,"active recent helper did not own a rotation seat");
			if(room.IsHost) {
				for(int seat=0;seat<12;seat++) if(room.SeatOccupied(seat)) {
					// Moves each occupied ember 18 units forward and 0.6 up with zero velocity.
					// The shared marker has no player prefix, so every process waits on the host's
					// single write.
					world.Wizards[seat].ember.Teleport(world.Wizards[seat].transform.position+new Vector3(0f,.6f,18f),Vector3.zero);
				}
				Signal("embers-displaced");
			}
			yield return Wait(()=>Signaled("embers-displaced")&&Vector3.Distance(world.Wizards[recall].ember.Body.position,world.Wizards[recall].transform.position)>10f,"displaced embers",90f);
			yield return new WaitForSecondsRealtime(2f);
			// Positions are sampled after a 2-second settle, so the recall's movement is not
			// confused with the teleport.
			var emberBefore=world.Wizards.Select(w=>w.ember.Body.position).ToArray();
			Signal(player+"-settled");
			yield return Wait(()=>AllSignaled(ids,"settled"),"every participant settled its embers",90f);
			// Only the recall seat's ember may move more than 5 units; every other occupied seat
			// must stay within 3.
			if(trailing) room.RequestPracticeRecall();
			yield return Wait(()=>Vector3.Distance(emberBefore[recall],world.Wizards[recall].ember.Body.position)>5f,"remain-behind recall",90f);
			for(int seat=0;seat<12;seat++) if(room.SeatOccupied(seat)&&seat!=recall) Assert(Vector3.Distance(emberBefore[seat],world.Wizards[seat].ember.Body.position)<3f,"recall repositioned remaining seat "+seat);
			Record("recall",room,count); Signal(player+"-recall");
			yield return Wait(()=>AllSignaled(ids,"recall"),"every participant observed the recall",90f);
			if(trailing) {
				// The trailing player leaves, confirms after 5 seconds that neither party nor room
				// remains, then accepts the leader's fresh invite. The others wait for its marker
				// and a room of count-1 before the leader invites it back.
				yield return LeaveAndVerify(party);
				yield return new WaitForSecondsRealtime(5f);
				Assert(!party.InParty&&!OnlineRoom.Active,"voluntary departure stranded its running Commons");
				Signal(player+"-left");
				yield return Wait(()=>party.PendingInvite?.fromId==ids[0],"capacity preparation invite",150f); yield return Await(party.AcceptInvite());
			} else {
				yield return Wait(()=>Signaled(ids[ids.Length-1]+"-left")&&Commons(room,count-1),"recent-volunteer voluntary leave",90f);
				Signal(player+"-saw-leave");
				yield return Wait(()=>ids.Where(id=>id!=ids[ids.Length-1]).All(id=>Signaled(id+"-saw-leave")),"remaining participants observed the departure",90f);
				if(leader) yield return Await(party.InviteFriend(party.Friends.Find(f=>f.id==ids[ids.Length-1])));
			}
			// Both branches meet here once membership and the ready room are back to the full
			// count.
			yield return Wait(()=>party.Members.Count==count&&Commons(room,count),"accepted replacement rejoined room",180f);
			// The world is fetched again because rejoining rebuilt the room; the old reference
			// would describe the earlier world.
			world=room.World;
			Assert(!room.IsWatcher&&world.LocalEmber.wizard==world.LocalWizard&&world.LocalWizard.view.emberTarget==world.LocalEmber.transform,"reorganization rebuild lost local ownership");
			Record("rejoined",room,count); Signal(player+"-rejoined");
			yield return Wait(()=>AllSignaled(ids,"rejoined"),"every participant back in the full room",90f);
			if(leader) party.OpenRotation(3);
			yield return Wait(()=>party.RotationActive&&party.CanChooseRotationWaiting,"compact three-minute rotation countdown",90f);
			party.SetRotationWaiting(true);
			// Requires every participant among the volunteers and exactly six chosen players.
			yield return Wait(()=>party.Rotation.volunteers.Length==count&&party.Rotation.playing.Length==6,"every participant volunteered and six seats were chosen",150f);
			Signal(player+"-volunteered");
			yield return Wait(()=>AllSignaled(ids,"volunteered"),"every participant volunteered",90f);
			if(leader) party.StartRotationRound();
			yield return Wait(()=>room.RotationRoom&&OnlineRoom.Playing&&room.WorldReady,"rotation round room",180f);
			world=room.World;
			yield return Wait(()=>ActiveMotors(world)==6,"six active rotation seats",90f);
			// A rotation world has six seats, no personal Commons and one simulation ember. A
			// process watches exactly when the rotation gives its player a negative seat.
			Assert(world.Seats==6&&!world.PersonalCommons&&world.SimulationEmberCount==1&&room.IsWatcher==(party.Rotation.Seat(player)<0),"rotation command denied seat reorganization");
			Assert(DirectTransport(room),"rotation did not preserve the Relay transport before playing");
			Record("rotation",room,count); Signal(player+"-rotation");
			yield return Wait(()=>AllSignaled(ids,"rotation"),"rotation primary burst",90f);
			// The host writes the other team's id before forfeiting. Other processes read their
			// expected winner from this shared file instead of computing it.
			if(room.IsHost) { File.WriteAllText(BarrierPath("rotation_lose_command"),Teams.Other(room.LocalTeam).ToString()); room.ForfeitMatch(); }
			yield return Wait(()=>party.Rotation?.phase=="Complete","completion and Gather return prompt",90f);
			if(leader) party.PauseRotationCountdown();
			yield return Wait(()=>Signaled("rotation_lose_command")&&world.Trials.Match.Finished,"settled match",90f);
			// Parses the text the host wrote; a malformed value throws and fails the run through
			// Capture.
			int expected=int.Parse(File.ReadAllText(BarrierPath("rotation_lose_command")));
			Debug.Log("torrinex-network-commons-capacity-winner:"+JsonUtility.ToJson(new ResultEvidence{player=player,phase=party.Rotation.phase,expectedWinner=expected,worldWinner=world.Trials.Match.Winner,rotationWinner=party.Rotation.winner,seat=room.IsWatcher?-1:room.LocalSeat,hostSeat=room.HostSeat,host=room.IsHost,watching=room.IsWatcher,worldFinished=world.Trials.Match.Finished}));
			Assert(world.Trials.Match.Winner==expected&&party.Rotation.winner==world.Trials.Match.Winner,"forfeit did not award the rotation to the other team");
			Signal(player+"-Complete");
			yield return Wait(()=>AllSignaled(ids,"Complete"),"every participant saw the result",90f);
			// Every process opens the lineup and waits for the rotation room to close before the
			// barrier.
			party.OpenRotationLineup();
			yield return Wait(()=>!OnlineRoom.Active,"rotation room closed for the lineup",90f);
			Signal(player+"-lineup");
			yield return Wait(()=>AllSignaled(ids,"lineup"),"six-seat rotation lineup recall",90f);
			if(leader) party.StopRotation();
			yield return Wait(()=>!party.RotationActive&&Commons(room,count),"manual rotation-lineup retirement",180f);
			world=room.World;
			// After the rotation stops, the room must again be a twelve-seat Commons where this
			// process is seated and owns its ember.
			Assert(world.Seats==12&&world.SimulationEmberCount==12&&!room.IsWatcher&&world.LocalEmber.wizard==world.LocalWizard,"returning six-seat rotation lineup did not become a conscious twelve-seat Commons");
			Record("returned",room,count); Signal(player+"-returned");
			yield return Wait(()=>AllSignaled(ids,"returned"),"every participant returned to Commons",90f);
			yield return LeaveAndVerify(party);
			Signal(player+"-departed");
			yield return Wait(()=>AllSignaled(ids,"departed"),"every participant left the party",90f);
			if(leader) {
				// Removals run one at a time through Await. Non-leaders only wait for the shared
				// marker.
				for(int index=1;index<ids.Length;index++) yield return Await(party.RemoveFriend(new PartyService.Friend{id=ids[index],name=names[index]}));
				Signal("friends-removed");
			}
			yield return Wait(()=>Signaled("friends-removed"),"lineup recipient withdrawal",180f);
			var friends=ListFriends();
			yield return Await(friends);
			// A fresh PlayFab read must list none of the roster for the leader, and not the leader
			// for others; a null friend list also passes through the ?.Any comparison.
			Assert(friends.Result!=null&&friends.Result.Friends?.Any(f=>leader?ids.Contains(f.FriendPlayFabId):f.FriendPlayFabId==ids[0])!=true,"withdrawn friend remains listed on a fresh platform read");
			Signal(player+"-unfriended");
			yield return Wait(()=>AllSignaled(ids,"unfriended"),"every participant confirmed the friend removal",90f);
			Debug.Log("torrinex-network-commons-capacity-result:"+JsonUtility.ToJson(new CleanupEvidence{player=player,lobby=string.Empty,error=string.Empty,failedRun=false,partyLeft=true,transportClosed=true,friendsRemoved=true,ok=true}));
			NetworkLaunch.Finish(true,"network commons capacity passed");
		}
		[Serializable] private sealed class ResultEvidence { public string player; public string phase; public int expectedWinner,worldWinner,rotationWinner,seat,hostSeat; public bool host,watching,worldFinished; }
		[Serializable] private sealed class CleanupEvidence { public string player,lobby,error; public bool failedRun,partyLeft,transportClosed,friendsRemoved,ok; }
		[Serializable] private sealed class Evidence { public string stage,player,configurationHash; public int participants,physicalSeats,seat,active,personalEmbers,otherEnergyExposed; public bool relay,host,watching,ok; }
		/// <summary>
		/// Rejects the run unless the flag, batch mode, a seven- or twelve-id roster and reserved
		/// ids are all present. Capture's abort check means a failure in any process, once it
		/// writes preparation-failed, stops every other process too.
		/// </summary>
		internal static IEnumerator Guard(IEnumerator check) {
			string[] ids=Argument("-torrinexNetworkCommonsIds").Split(',');
			if(!Requested||!Application.isBatchMode||(ids.Length!=7&&ids.Length!=12)||!ids.All(CommunitySocial.ReservedPartyQa)) {
				NetworkLaunch.Finish(false,"reserved capacity route missing explicit execution flags");
				yield break;
			}
			Exception failure=null;
			yield return Capture(check,e=>failure=e,()=>Signaled("preparation-failed"));
			// On success Run has already called NetworkLaunch.Finish.
			if(failure==null) yield break;
			Signal("preparation-failed");
			Debug.Log("torrinex-network-commons-capacity-failed:"+failure.GetType().Name);
			CleanupEvidence cleanup=new CleanupEvidence{player=PlayFabAccount.Instance.PlayerId,failedRun=true,error=string.Empty};
			Exception cleanupFailure=null;
			// Cleanup gets its own 180-second limit and no abort check, because the failure marker
			// now exists and would trip it at once.
			yield return Capture(FailureCleanup(cleanup),e=>cleanupFailure=e,null,180f);
			if(cleanupFailure!=null) cleanup.error=cleanupFailure.GetType().Name;
			// ok requires all three resource flags and no exception from cleanup itself.
			cleanup.ok=cleanup.partyLeft&&cleanup.transportClosed&&cleanup.friendsRemoved&&cleanupFailure==null;
			Debug.Log("torrinex-network-commons-capacity-result:"+JsonUtility.ToJson(cleanup));
			Signal(cleanup.player+"-finished");
			NetworkLaunch.Finish(false,"network commons capacity failed: "+(cleanup.ok?"cleanup completed":"cleanup incomplete")+" after "+failure.GetType().Name);
		}
		/// <summary>
		/// Steps a coroutine tree by hand with an explicit stack. Nested IEnumerators are pushed
		/// and run inline, and other yielded values go to Unity. C# forbids yield return inside a
		/// try with a catch, so only the stepping sits in the try.
		/// </summary>
		internal static IEnumerator Capture(IEnumerator root,Action<Exception> failed,Func<bool> abort=null,float seconds=0) {
			Stack<IEnumerator> frames=new Stack<IEnumerator>(); frames.Push(root); Exception failure=null;
			//A hung Unity request or PlayFab callback would otherwise occupy one of the finite runner slots forever.
			float deadline=seconds>0?Time.realtimeSinceStartup+seconds:float.PositiveInfinity;
			while(frames.Count>0) {
				bool advanced=false; object current=null;
				try {
					if(abort?.Invoke()==true) throw new InvalidOperationException("route aborted by requested cleanup barrier");
					if(Time.realtimeSinceStartup>deadline) throw new TimeoutException("route timed out");
					IEnumerator frame=frames.Peek();
					// A finished frame is popped and disposed, and its parent resumes on the next
					// pass.
					if(!frame.MoveNext()) { frames.Pop(); (frame as IDisposable)?.Dispose(); continue; }
					if(frame.Current is IEnumerator nested) { frames.Push(nested); continue; }
					current=frame.Current; advanced=true;
				} catch(Exception error) { failure=error; }
				// Only a plain yielded value sets advanced. Normal completion empties the stack
				// and leaves the loop, so the code below runs only after an exception.
				if(advanced) { yield return current; continue; }
				// Dispose every suspended frame before reporting so their finally blocks release what they hold.
				while(frames.Count>0) try { (frames.Pop() as IDisposable)?.Dispose(); } catch(Exception error) { failure=failure??error; }
				if(failure!=null) failed(failure);
				yield break;
			}
		}
		private static Task<PlayFab.ClientModels.GetFriendsListResult> ListFriends() {
			var result=new TaskCompletionSource<PlayFab.ClientModels.GetFriendsListResult>();
			// Adapts PlayFab's callback API to a Task; the Try setters ignore any second
			// completion.
			PlayFabAccount.Instance.Client.GetFriendsList(new PlayFab.ClientModels.GetFriendsListRequest(),value=>result.TrySetResult(value),error=>result.TrySetException(new IOException("PlayFab friend-list read failed: "+error.Error)));
			return result.Task;
		}
		/// <summary>
		/// Cleanup for a failed run. It first proves the process belongs to the reserved roster and
		/// party, then leaves the party within 50 seconds and the room within 45. The leader
		/// removes all other ids and helpers remove only the leader, and a fresh list read confirms
		/// the result.
		/// </summary>
		private static IEnumerator FailureCleanup(CleanupEvidence evidence) {
			PlayFabAccount account=PlayFabAccount.Instance; PartyService party=PartyService.Instance;
			string[] ids=Argument("-torrinexNetworkCommonsIds").Split(',');
			string[] names=Argument("-torrinexNetworkCommonsNames").Split(',');
			// Index 0 marks the leader, which selects the removal targets below.
			int helper=Array.IndexOf(ids,evidence.player);
			Assert(CommonsCapacityNetworkCheck.Requested&&Application.isBatchMode&&account.SignedIn&&helper>=0&&(ids.Length==7||ids.Length==12)&&ids.Distinct().Count()==ids.Length&&ids.All(CommunitySocial.ReservedPartyQa)&&names.Length==ids.Length&&account.PublicName==names[helper],"failed capacity run lacked route-sandbox identity");
			Assert(party==null||party.Members.All(m=>ids.Contains(m.id)),"failed capacity run touched an unreserved party session");
			if(party!=null) party.enabled=false; evidence.lobby=party?.LobbyId??string.Empty;
			Exception leaveFailure=null;
			if(party?.InParty==true) yield return Capture(LeaveAndVerify(party),e=>leaveFailure=e,null,50f);
			evidence.partyLeft=leaveFailure==null&&party?.InParty!=true;
			// Keeps the first failure, whether from the party leave or the room leave.
			if(OnlineRoom.Active) yield return Capture(Await(OnlineRoom.Instance.Leave(string.Empty)),e=>leaveFailure=leaveFailure??e,null,45f);
			evidence.transportClosed=!OnlineRoom.Active;
			string[] targets=helper==0?ids.Skip(1).ToArray():new[]{ids[0]};
			// Removal requests run concurrently; Await fails if any single request fails.
			Task all=Task.WhenAll(targets.Select(id=>CommunitySocial.Request("/API/Friends/Remove",new CommunitySocial.Body{id=id})));
			Exception removalFailure=null;
			yield return Capture(Await(all),e=>removalFailure=e,null,40f);
			Exception readFailure=null; var readTask=ListFriends();
			yield return Capture(Await(readTask),e=>readFailure=e,null,35f);
			evidence.friendsRemoved=removalFailure==null&&readFailure==null&&readTask.Result!=null&&readTask.Result.Friends?.Any(f=>targets.Contains(f.FriendPlayFabId))!=true;
			// Throwing lets Guard record the error type and mark cleanup incomplete.
			if(leaveFailure!=null||removalFailure!=null||readFailure!=null) throw new InvalidOperationException("capacity failure cleanup could not prove every reserved resource closed");
		}
		/// <summary>
		/// Confirms a real lobby shutdown by watching the Unity log. The lobby id is read before
		/// leaving because the acknowledgement message must name it, and any lobby transport
		/// warning fails the check.
		/// </summary>
		private static IEnumerator LeaveAndVerify(PartyService party) {
			string lobby=party.LobbyId; Assert(!string.IsNullOrEmpty(lobby),"left capacity party did not retain its lobby identity");
			bool acknowledged=false,warning=false;
			Application.LogCallback observe=(message,_,type)=>{
				if(message=="torrinex-party-qa-lobby-left:"+lobby) acknowledged=true;
				if(message.StartsWith("[Torrinex Multiplayer] Lobby transport",StringComparison.Ordinal)) warning=true;
			};
			Application.logMessageReceived+=observe;
			try {
				yield return Await(party.LeaveParty());
				yield return Wait(()=>!party.InParty&&!OnlineRoom.Active,"confirmed deterministic party and transport close",90f);
			} finally { Application.logMessageReceived-=observe; }
			Assert(acknowledged&&!warning,"capacity party did not prove its real shutdown path closed its lobby");
		}
	}
}
