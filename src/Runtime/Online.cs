/*
 * Handles the room's peer-facing flows: showing a remote player's cosmetic look, joining a session
 * from an invite, taking imported victory celebrations from seats on the host, and entering a
 * match as a watcher. ApplyRemoteLook filters the sent item list and takes a new per-slot
 * revision. It then hands the items to PeerLookPreparation, which resolves them through
 * PeerLook.CatalogPeer and shows them through the job's callbacks. Present later builds the final
 * outfit. JoinViaInvite and Watch both reset room flags before awaiting Begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Services.Multiplayer;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        sealed partial class PeerLook
        {
            internal async Task Present()
            {
                await Task.Yield();
                // Cleared only after the yield, so a change that arrives before this point is
                // covered by this same presentation.
                queued = false;
                if (!Current()) return;
                using (CollectionAsset.BeginReadSnapshot())
                {
                    Oddment cast = prepared.FirstOrDefault(item => item.id == castId);
                    // A prepared cast item replaces every other prepared item in the caa.eei.aDW()
                    // slot; without a cast, the prepared list is resolved as is.
                    Oddment[] look = WardrobeSets.Resolve(cast != null
                        ? prepared.Where(item => item.slot != caa.eei.aDW()).Append(cast)
                        : prepared);
                    remote.appearance.Wardrobe.SetLook(look, false);
                    // The flight particles get the resolved item in the caa.eei.DB() slot, or null
                    // when there is none.
                    remote.appearance.GetComponent<WizardFlightParticles>()?.SetCosmetic(look.FirstOrDefault(item => item.slot == caa.eei.DB()));
                }
            }

            /// <summary>
            /// Ids without the caa.eei.aKm() prefix go to the shared catalog. Prefixed ids resolve
            /// only for this job's own castId, and only while public viewing is on. They are cached
            /// in room.roomCasts by full id, and the lookup drops the first eight characters.
            /// </summary>
            internal async Task<Oddment> CatalogPeer(string id)
            {
                if (!id.StartsWith(caa.eei.aKm()))
                    return await PeerLookPreparation.ResolveCatalog(id);
                if (id != castId || !SyrinorCloud.PublicViewingEnabled) return null;
                if (room.roomCasts.TryGetValue(id, out Oddment observed)) return observed;
                var item = await SyrinorCloud.PublicItem(id.Substring(8));
                // Only a job that is still current writes to the shared cache.
                if (Current()) room.roomCasts[id] = item;
                return item;
            }
        }

        /// <summary>
        /// The invite exists before any check so that LeaveHangoutThen can rerun this join through
        /// invite.Resume once the hangout is left. In that case this call stops here.
        /// </summary>
        public async void JoinViaInvite(Courtyard world, string sessionId, string challenger)
        {
            var invite = new PendingInvite { room = this, sessionId = sessionId, challenger = challenger };
            if (MatchmakingBlocksRoomChange(world)) return;
            if (LeaveHangoutThen(invite.Resume)) return;
            if (world == null || string.IsNullOrEmpty(sessionId) || Phase != RoomPhase.Idle || disposing || Searching || GameMenu.ConfigurationLoading) return;
            if (GameMenu.AccountRequired) { world.Menu.RequireAccount(); return; }
            Error = caa.eei.E(); Quick = true; IsWatcher = false; roomAllowsWatchers = MatchPrivacy.AllowWatchers;
            // The session id also serves as the accepted challenge, and a null challenger name
            // becomes caa.eei.E().
            matchFoundAt = quickStartAt = -1; quickJoinId = sessionId; acceptingChallenge = sessionId; acceptingName = challenger ?? caa.eei.E();
            Debug.Log(caa.eei.bZx() + sessionId); quickSeats = 2;
            await Begin(world, false, world.tuning.purist, null, null, NetworkProtocol.Colosseum, 2);
        }

        async Task ApplyRemoteLook(int slot, WizardMotor remote, string json, bool record)
        {
            var job = new PeerLook { room = this, slot = slot, remote = remote };
            MatchLook look = JsonUtility.FromJson<MatchLook>(json);
            // Payloads without an item array, or with more than 12 entries, are ignored.
            if (look?.items == null || look.items.Length > 12) return;
            WizardSkin skin = WizardSkin.Parse(look.skin);
            // The skin is written back in its parsed form before the look is stored for the seat.
            look.skin = skin.ToString();
            seatLooks[job.slot] = look;
            job.lookWorld = World;
            if (record) RemoteMatchSkin = skin;
            job.remote?.appearance.Wardrobe?.SetSkin(skin);
            // Each call takes a new revision for the slot. It is recorded in castLookApplied only
            // if this job is still current at the end.
            job.revision = ++castLookRevision[job.slot];
            // Null ids and ids longer than WatchListLimit are dropped, then duplicates are
            // removed, so [a, a, null] becomes [a].
            string[] items = look.items.Where(id => id != null && id.Length <= WatchListLimit).Distinct().ToArray();
            job.castId = items.FirstOrDefault(id => Regex.IsMatch(id, caa.eei.bZv()));
            if (record)
            {
                // The recorded match look leaves out prefixed cast ids, which are kept separately
                // in RemoteMatchCast.
                RemoteMatchLook = items.Where(id => !id.StartsWith(caa.eei.aKm())).ToArray();
                RemoteMatchCast = job.castId;
            }
            World?.GetComponent<MatchExperience>()?.RecordParticipant(job.slot, null, items, look.skin);
            if (record) World?.GetComponent<MatchExperience>()?.RefreshRemoteLook();
            job.prepared = Array.Empty<Oddment>();
            job.queued = false;
            // A completed task means the await below cannot block when preparation never starts a
            // presentation.
            job.presentation = Task.CompletedTask;
            bool shown = await PeerLookPreparation.PrepareVisible(items, job.CatalogPeer, ContentCache.Shared, job.Current, job.Apply, job.Failed, null);
            await job.presentation;
            if (job.Current() && shown) castLookApplied[job.slot] = job.revision;
        }

        async Task ReceiveImportedCue(ulong sender, VictoryImportedCue incoming)
        {
            var request = new ImportedCueRequest { room = this, sender = sender };
            if (!IsHost || !ImportedOpen()) return;
            // Sender 0 is treated as the host's own seat.
            request.seat = request.sender == 0 ? HostSeat : SeatOf(request.sender);
            if (!Teams.ValidSeat(request.seat) || incoming.actor != request.seat
                || request.seat != HostSeat && (!seats[request.seat].onField || seats[request.seat].bot)) return;
            VictoryImportedCue cue = incoming.Copy();
            // The start time sent by the client is replaced with the host clock.
            cue.startedAt = VictoryClock;
            request.window = victoryWindow.Value;
            request.match = ImportedReport?.id;
            request.owner = ImportedOwner(request.seat);
            if (!VictoryRemoteCelebrations.Candidate(request.window, request.match, request.owner, cue, VictoryClock)) return;
            CelebrationClip clip = CelebrationLibrary.Released(cue.permission.clipId);
            ReferenceWardrobe wardrobe = World.Seat(request.seat)?.appearance?.Wardrobe;
            if (clip == null || clip.MotionRevision() != cue.permission.revision || wardrobe == null || !wardrobe.LookReady || wardrobe.LookFailed) return;
            HashSet<string> requests = importedRequests[request.seat] ??= new HashSet<string>();
            // Each seat gets at most 12 distinct request ids. Non-host seats are also limited to
            // one request per 0.15 s of VictoryClock, so requests at 10.00 and 10.10 keep only the
            // first.
            if (requests.Count >= 12 || requests.Contains(cue.permission.requestId)
                || request.seat != HostSeat && VictoryClock - importedRequestAt[request.seat] < 0.15) return;
            requests.Add(cue.permission.requestId);
            importedRequestAt[request.seat] = VictoryClock;
            // The generation, account revision, look revision and a fresh selection number are
            // captured on the request before the await, for the validity checks it carries.
            request.operation = importedGeneration;
            request.account = PlayFabAccount.Instance.Revision;
            request.look = wardrobe.LookRevision;
            request.selection = ++importedSelection[request.seat];
            if (!await importedVictory.Retain(request.window, request.match, request.owner, cue, request.look, importedAdmission,
                                              request.Clock, request.StillValid, ImportedToken())) return;
            // State can change while Retain is awaited. A request that is no longer valid has its
            // retained permission revoked and is not published.
            if (!request.StillValid())
            {
                importedVictory.Revoke(request.seat, cue.permission.requestId);
                return;
            }
            importedPublished[request.seat] = cue;
            foreach (ulong client in SeatClients())
                SendImported(caa.eei.aIL(), client, cue);
            foreach (ulong watcher in readyWatchers)
                SendImported(caa.eei.aIL(), watcher, cue);
        }

        public async Task Watch(Courtyard world, string sessionId, string code, string address)
        {
            if (PartyService.Instance?.CanWatchMatch == false)
            {
                // Error is set and shown as a party note when the party service refuses watching.
                Error = caa.eei.aKb(); world?.Menu?.PartyNote(Error, caa.eei.hq()); return;
            }
            if (Phase != RoomPhase.Idle || disposing || Searching) return;
            CommunityChallenges.Instance?.CancelWatch(caa.eei.E());
            IsWatcher = true; Quick = false; partyRequested = false; watchSessionId = sessionId;
            watchHostName = watchGuestName = caa.eei.E(); WatchLeaver = -1; ReturnToWatchList = true;
            await Begin(world, false, world.tuning.purist, code, address, NetworkProtocol.Colosseum, 2);
            // When Begin leaves the room Idle without disposing it, the watcher flag is cleared.
            if (Phase == RoomPhase.Idle && !disposing) IsWatcher = false;
        }
    }
}
