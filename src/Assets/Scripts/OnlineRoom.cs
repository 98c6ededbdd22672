using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using DateTimeOffset = System.DateTimeOffset;
using Regex = System.Text.RegularExpressions.Regex;
using RuntimeInitializeOnLoadMethodAttribute = UnityEngine.RuntimeInitializeOnLoadMethodAttribute;
using RuntimeInitializeLoadType = UnityEngine.RuntimeInitializeLoadType;
using Unity.Netcode;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Multiplayer;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        static readonly UnityServicesSignIn sharedServicesSignIn = new UnityServicesSignIn(() =>
            UnityServices.State==ServicesInitializationState.Initialized
            ? Task.CompletedTask : InitializeServices(),
            () => AuthenticationService.Instance.IsAuthorized,
            () => AuthenticationService.Instance.SignInAnonymouslyAsync(),
            ServicesProfile, () => PlayFabAccount.Instance.Context);
        public static int WatcherCapOverride=-1;
        float lastCollectorEmote=-10f;
        readonly NetworkCommonsPair[] commonsParts=new NetworkCommonsPair[6];
        string[] localWardrobe=Array.Empty<string>();
        WizardSkin localSkin=WizardSkin.Default;
        readonly MatchLook[] seatLooks=new MatchLook[12];
        readonly int[] castLookApplied=new int[12];
        readonly Dictionary<string,Oddment> roomCasts=
            new Dictionary<string,Oddment>(StringComparer.Ordinal);
        readonly int[] castLookRevision=new int[12];
        string localPlayerName=caa.eei.E();
        double quickSearchStartedAt=-1;
        float matchFoundAt=-1;
        float quickStartAt=-1;
        string roomSessionId=caa.eei.E();
        string roomJoinCode=caa.eei.E();
        string attemptedRoomCode=caa.eei.E();
        readonly NetworkInputFrame[] recentCommands=new NetworkInputFrame[256];
        int roomTimeOfDay=-1;
        readonly VictoryRemoteCelebrations importedVictory=
            new VictoryRemoteCelebrations();
        readonly VictoryImportedCue[] importedPublished=new VictoryImportedCue[6];
        readonly HashSet<string>[] importedRequests=new HashSet<string>[6];
        readonly HashSet<string>[] importedReceived=new HashSet<string>[6];
        readonly int[] importedSelection=new int[6];
        readonly double[] importedRequestAt=new double[6];
        ICelebrationAdmission importedAdmission=new CelebrationAdmission();
        int[] knownPings=Array.Empty<int>();
        float qualityReceivedAt=-100;
        int publishedLookSeat=-1;
        int publishedLookAccount=-1;
        readonly MatchStartGate kickoffGate=new MatchStartGate();
        float matchStartAt=-1;
        readonly Dictionary<ulong,PeerProbe> peerProbes=new Dictionary<ulong,PeerProbe>();
        readonly List<ulong> staleProbeClients=new List<ulong>();
        readonly DiagnosticPacketWindow hostProbes=new DiagnosticPacketWindow();
        int[] knownUpLoss=Array.Empty<int>();
        int[] knownDownLoss=Array.Empty<int>();
        int partyTeamSize = 2;
        readonly bool[] teamHadPlayers = { true, true };
        float autoStartAt=-1;
        bool partyAutoSize=true;
        int savedCommonsGeneration=-1;
        float presetStartAt=-1;
        readonly float[] postChatAt=new float[12];
        string rotationSession=caa.eei.E();string[]rotationSidelined=Array.Empty<string>();string[]rotationRoster=Array.Empty<string>();
        float rotationStartAt=-1;
        readonly Seat[] seats=CreateSeats();
        readonly string[] seatNames=new string[12];
        string hostName=caa.eei.E();
        string hostAccount=caa.eei.E();
        int quickSeats=2;
        readonly VictorySpotlight.Cue?[] victoryCues = new VictorySpotlight.Cue?[6];
        readonly VictoryCueBuffer victoryInbox=new VictoryCueBuffer();
        readonly VictoryPresentationClock victoryClock=
            new VictoryPresentationClock();
        readonly List<ulong>watchers=new List<ulong>();
        readonly HashSet<ulong>readyWatchers=new HashSet<ulong>();
        readonly HashSet<ulong>configuredWatchers=new HashSet<ulong>();
        string watchHostName=caa.eei.E();string watchGuestName=caa.eei.E();
        int lastCastedSpell=-1;
        bool roomAllowsWatchers=true;bool guestAllowsWatchers=true;
        readonly List<WatchListing>sessions=new List<WatchListing>();
        string watchFilter=caa.eei.E();float nextWatchSearch=-1;

        bool TransportIdle()=>manager!=null&&!manager.IsListening&&
            !manager.ShutdownInProgress;

        sealed class RoomJoinBackend:ISessionJoinBackend<ISession>
        {
            readonly SessionJoinTarget target;
            readonly string type;
            readonly string account;
            readonly RelayOnlyNetworkHandler handler;
            readonly Func<bool>transportIdle;
            internal RoomJoinBackend(SessionJoinTarget target,string type,
                RelayOnlyNetworkHandler handler,string account,Func<bool>transportIdle)
            {
                this.target=target;this.type=type;this.handler=handler;
                this.account=account;this.transportIdle=transportIdle;
            }
            void Current()
            {
                if(handler.Closed)throw new OperationCanceledException();
                if(handler.Started||!transportIdle())
                    throw new InvalidOperationException(caa.eei.bZV());
            }
            public Task<ISession>Join()
            {
                Current();
                var options=new JoinSessionOptions{Type=type}
                    .WithNetworkHandler(handler);
                return target.Id.Length>0
                    ?MultiplayerService.Instance.JoinSessionByIdAsync(target.Id,options)
                    :MultiplayerService.Instance.JoinSessionByCodeAsync(
                        target.Code,options);
            }
            public Task<List<string>>JoinedIds()
            {
                Current();
                return MultiplayerService.Instance.GetJoinedSessionIdsAsync();
            }
            bool Matched(Player player)=>player.Id==account;
            public async Task<SessionJoinMembership>Read(string id)
            {
                try
                {
                    Current();
                    var lobby=await LobbyService.Instance.GetLobbyAsync(id);
                    bool matched=lobby?.Players?.Exists(Matched)==true;
                    return lobby==null?null:new SessionJoinMembership
                    {
                        Id=lobby.Id,Code=lobby.LobbyCode,
                        PlayerId=account,Member=matched,
                        IsHost=lobby.HostId==account
                    };
                }
                catch(LobbyServiceException error)when(
                    error.Reason==LobbyExceptionReason.LobbyNotFound||
                    error.Reason==LobbyExceptionReason.Forbidden
                ){return null;}
                catch(LobbyServiceException error)when(
                    error.Reason==LobbyExceptionReason.RateLimited)
                {throw new SessionException(caa.eei.CqO(),
                    SessionError.TooManyRequests);}
            }
            public Task<ISession>Reconnect(string id)
            {
                Current();
                return MultiplayerService.Instance.ReconnectToSessionAsync(id,
                    new ReconnectSessionOptions{Type=type}.WithNetworkHandler(handler));
            }
            public Task Discard(ISession value)=>DisposeLateSession(Task.FromResult(value));
        }

        private void TickListing()
        {
            if(!IsHost||(!Quick&&!MatchRoom)||session==null||disposing||
                publishingListing||Time.unscaledTime<nextListingAt)return;
            bool concluded=World!=null&&World.Trials!=null&&World.Trials.Match.Finished;
            string desired=SpectatorRules.DesiredListing(Quick||MatchRoom,IsHost,
                Phase,TeamRoom?RoomFull:guestId!=ulong.MaxValue||GuestReady,
                TeamRoom?RoomFull?session.PlayerCount:1:session.PlayerCount,
                concluded,Watchable,ActiveQuickTag);
            if(RotationRoom||(MatchRoom&&Phase!=RoomPhase.Playing&&!concluded))
                desired=Spectating.PrivateTag;
            if(desired==Spectating.LiveTag&&GuestReady&&!PrivacySettled)return;
            if(desired==null)return;
            string summary=null;
            string key=desired;
            if(desired==Spectating.LiveTag)
            {
                TrialChamber chamber=World!=null?World.Trials:null;
                int hostScore=chamber!=null?chamber.DuelScore[0]:0;
                int guestScore=chamber!=null?chamber.DuelScore[1]:0;
                bool overtime=chamber!=null&&chamber.Match.Overtime;
                float remaining=chamber!=null&&Phase==RoomPhase.Playing?
                    chamber.Match.Remaining:World!=null?World.tuning.duelMatchSeconds:300;
                string guest=GuestReady?remotePlayerName:caa.eei.E();
                key=desired+caa.eei.cZ()+localPlayerName+caa.eei.cZ()+guest+caa.eei.cZ()+hostScore+
                    caa.eei.cZ()+guestScore+caa.eei.cZ()+overtime+caa.eei.cZ()+watchers.Count+caa.eei.cZ()+(Phase==RoomPhase.Playing);
                summary=WatchListing.Encode(localPlayerName,guest,hostScore,guestScore,
                    remaining,overtime,watchers.Count,
                    System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
            if(desired==publishedTag&&key==publishedKey&&
                (desired!=Spectating.LiveTag||Time.unscaledTime<listingRefreshAt))return;
            publishingListing=true;PublishListing(session,desired,summary,key);
        }

#if LEFT_OUT_DUPLICATE // another copy of PublishListing: the build keeps Torrinex.Blitz/Runtime/Online/OnlineRoom.Sessions.cs's
        async Task PublishListing(ISession target,string tag,string key,string summary)
        {
            try
            {
                await target.SetVisibilityAsync(tag==Spectating.PrivateTag);
                if(tag==Spectating.LiveTag)
                    SpectatorListings.Publish(target,listingType,summary,tag,key);
                if(session==target)
                {
                    publishedTag=tag;publishedKey=key;
                    listingRefreshAt=Time.unscaledTime+
                        SpectatorRules.LiveRefreshSeconds;
                }
                else if(tag==Spectating.LiveTag&&target!=null)
                    await target.SetVisibilityAsync(true);
            }
            catch(ObjectDisabledException)
            {
                if(session!=target&&target!=null)
                    await target.LeaveAsync();
                throw;
            }
            catch(HttpRequestException error)
            {
                Transports.LogCloseDiagnosis(PlayFabHttp.Diagnosis(error),tag);
            }
            catch(Exception error)
                when(error is SessionException||error is HttpRequestException)
            {
                Debug.LogWarning(caa.eei.cHh()+tag+
                    caa.eei.bOz()+(error as SessionException)?.Error.ToString());
                if(error is SessionException &&
                    (error as SessionException)?.Error==SessionError.TooManyRequests)
                    nextListingAt=Time.unscaledTime+SpectatorRules.PublishRetryBackoff;
            }
            finally { publishingListing=false; }
        }
#endif

        void ResetListing()
        {
            publishedTag=publishedKey=null;
            publishingListing=false;nextListingAt=listingRefreshAt=0;
        }

        [Serializable]sealed class ImportedRoster{
            public string matchId;
            public uint epoch;
            public string[] owners;
        }

        sealed class PeerProbe { public uint reportSequence;
            public bool hasReport; public readonly DiagnosticPacketWindow
                incoming=new DiagnosticPacketWindow();
            public int reportedDown=-1; public float reportAt=-100; }

        [Serializable]internal sealed class ConnectionQualityState{
            public uint version,epoch; public int host;
            public int[]milliseconds=Array.Empty<int>();
            public int[]upLossPermille,downLossPermille;
            static bool Loss(int[]values,int count,int sentinel)
            {
                if(values==null||values.Length==0)return true;
                return values.Length==count&&values.All(value=>
                    value>=-1&&value<=1000)&&
                    values[sentinel]==-1;
            }
            public bool Valid(uint expectedEpoch,int count,int expectedHost)=>
                version==NetworkProtocol.Version&&epoch==expectedEpoch&&
                host==expectedHost&&host>=0&&host<count&&
                milliseconds!=null&&milliseconds.Length==count&&
                milliseconds.All(value=>value>=-1&&value<=9999)&&
                milliseconds[host]==-1&&Loss(upLossPermille,count,host)&&
                Loss(downLossPermille,count,host);
        }

        [Serializable]sealed class PostRequest{
            public uint epoch;
            public int action;
            public bool ready;
            public string text;
        }

        sealed class Seat
        {
            public ulong client=ulong.MaxValue;
            public string name=caa.eei.E();
            public string account=caa.eei.E();
            public string lookJson;
            public bool ready,configured,onField,timedOut,bufferStarted,privacyKnown,bot;
            public bool allowsWatchers=true;
            public NetworkInputFrame botOutgoing;
            public NetworkInputFrame remoteInput;
            public readonly Queue<NetworkInputFrame> commands=new Queue<NetworkInputFrame>();
            public float inputReceivedAt;
            public uint lastQueued,lastInput;
            public bool Connected=>client!=ulong.MaxValue;
            public void Reset()
            {
                client=ulong.MaxValue;
                name=caa.eei.E();
                account=caa.eei.E();
                lookJson=null;
                ready=configured=onField=timedOut=bufferStarted=privacyKnown=bot=false;
                allowsWatchers=true;
                botOutgoing=default;
                remoteInput=default;
                commands.Clear();
                inputReceivedAt=0;
                lastQueued=lastInput=0;
            }
        }

        void ReceiveWatchInfo(ulong sender,FastBufferReader reader)
        {
            if(!IsWatcher||sender!=NetworkManager.ServerClientId)return;
            try
            {
                reader.ReadValueSafe(out NetworkWatchInfo value);
                if(value.version!=NetworkProtocol.Version)return;
                string host=value.hostName.ToString();
                string guest=value.guestName.ToString();
                if(PlayerIdentity.Valid(host))watchHostName=host;
                if(PlayerIdentity.Valid(guest))watchGuestName=guest;
            }
            catch(Exception){}
        }

#if LEFT_OUT_UNREGISTERED // nothing registers this handler (ReceiveWatchedLook takes the message), and it needs MatchLock and EnsureImportedCasts, which stand nowhere
        async void ReceiveWatchLook(ulong sender,FastBufferReader reader)
        {
            if(!IsWatcher||sender!=NetworkManager.ServerClientId)return;
            NetworkWatchLook value;
            try
            {
                reader.ReadValueSafe(out value);
                if(value.version!=NetworkMessageVersion.Value||
                    value.seat<0||value.seat>=12)return;
                string accountText=value.account.ToString();
                long account=PlayerIdentity.Valid(accountText)?
                    long.Parse(accountText,
                    System.Globalization.CultureInfo.InvariantCulture):0;
                knownLooks[value.seat]=MatchLock.Instance.Find(account,
                    value.look,value.disciple==1);
            }
            catch(Exception error)
            {Debug.LogWarning(caa.eei.cHg()+error.GetType().Name);return;}
            try{await EnsureImportedCasts(Time.unscaledTime,value.seat);}
            catch(Exception error){Debug.LogWarning(caa.eei.cvl()+error.GetType().Name);}
        }
#endif

        void ReceiveWatchEnd(ulong sender,FastBufferReader reader)
        {
            if(!IsWatcher||sender!=NetworkManager.ServerClientId||World==null)return;
            try
            {
                reader.ReadValueSafe(out NetworkWatchEnd value);
                if(value.version!=NetworkProtocol.Version||
                    value.winner<0||value.winner>1)return;
                World.Trials.DuelScore[0]=Mathf.Clamp(value.hostScore,0,999);
                World.Trials.DuelScore[1]=Mathf.Clamp(value.guestScore,0,999);
                WatchLeaver=value.leaver>=0&&value.leaver<6?value.leaver:-1;
                World.Trials.SkipNextFlaunt();
                World.Trials.Match.Forfeit(value.winner);
                if(simulation!=null){ simulation.Stop();Destroy(simulation);
                    simulation=null; }
                Phase=RoomPhase.Concluded;
                Debug.Log(caa.eei.aKg()+value.winner+caa.eei.aKH()+WatchLeaver);
            }
            catch(Exception){}
        }
    }
}
