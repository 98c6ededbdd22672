using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.MultiplayerModels;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Friends, the party (its members, leader, invites and join requests, chat), the party's team
    /// search and its rotation, as the menus and the room use them. Friends come from the PlayFab
    /// account; the party is this process's view of its members, kept by the invites and requests it
    /// answers and by the room it shares with them.
    /// </summary>
    public sealed class PartyService : MonoBehaviour
    {
        public static PartyService Instance { get; private set; }

        public const string ChoosingState = "choosing";
        public const string LocalMode = "party-local";
        /// <summary>Match invites that arrive during a match wait until the player is back in a room.</summary>
        public static bool MatchInvitesWaitForRoom => OnlineRoom.Playing;
        public const string RotationAssignmentPhase = PartyRotation.Resolving;
        public const string RotationPlayingPhase = PartyRotation.Playing;
        const int MaxMembers = 12;
        const int MaxChat = 60;

        [Serializable] public sealed class Friend { public string id, name; }
        [Serializable] public sealed class FriendRequest { public string id, name; }
        [Serializable] public sealed class PartyMember
        {
            public string id, name, entity, hostQuality, state = "";
            public bool connected = true, live = true;
            public int seat = -1;
            public float energy, lostAt = -1f;
            public bool IsLeader;
        }
        [Serializable] public class PartyJoinRequest
        {
            public static readonly string StatusPending = caa.eei.gs();
            public const string StatusApproved = "approved";
            public static readonly string StatusDeclined = caa.eei.Ib();
            public string id, player, name, status = StatusPending;
        }
        /// <summary>A join request this player sent to another party.</summary>
        [Serializable] public sealed class PartyJoinOutgoing : PartyJoinRequest { public string lobbyId, friendName; }
        [Serializable] public sealed class PendingPartyInvite { public string from, fromId, lobbyId; }
        [Serializable] public sealed class Journey { public string title, detail; public bool canLeave = true; }
        [Serializable] public sealed class ChatLine { public string player, name, text, status; public double at; }
        /// <summary>Which notices this player has already been shown, by kind.</summary>
        public sealed class NoticeLog
        {
            readonly Dictionary<string, string> taken = new Dictionary<string, string>();
            public bool Seen(string kind, string key) => key != null && taken.TryGetValue(kind, out string value) && value == key;
            public bool Pending(string kind, int revision) => revision > 0 && !Seen(kind, revision.ToString());
            public void Take(string kind, int revision) => taken[kind] = revision.ToString();
            public void Take(string kind, string key) => taken[kind] = key;
        }

        public readonly List<Friend> Friends = new List<Friend>();
        public readonly List<FriendRequest> Requests = new List<FriendRequest>();
        public readonly List<PartyMember> Members = new List<PartyMember>();
        public readonly List<PartyJoinRequest> JoinRequests = new List<PartyJoinRequest>();
        public readonly List<ChatLine> ChatLines = new List<ChatLine>();
        readonly HashSet<string> invited = new HashSet<string>();
        readonly HashSet<string> muted = new HashSet<string>();
        readonly HashSet<string> online = new HashSet<string>();
        // Friends lists the requests this player sent too; these are the ones the other side accepted.
        readonly HashSet<string> confirmed = new HashSet<string>();

        public bool FriendsLoaded { get; private set; }
        public NoticeLog Notices { get; } = new NoticeLog();
        /// <summary>The last wizard who came into this party (a request this leader approved, or the invite taken).</summary>
        public int AcceptedRevision { get; private set; }
        public string AcceptedName { get; private set; } = "";
        public string AcceptedWho { get; private set; } = "";
        public PendingPartyInvite AcceptedInviteAfterMatch { get; private set; }
        public int LeaderNoticeRevision { get; private set; }
        public string LeaderNoticeTitle { get; private set; } = "";
        public string LeaderNotice { get; private set; } = "";
        /// <summary>This player's own id in the party.</summary>
        public string PartyId => Me;
        public string LobbyId { get; private set; } = "";
        public PendingPartyInvite PendingInvite { get; private set; }
        public PartyJoinRequest JoinRequested { get; private set; }
        public PartyPreset LastPreset { get; set; } = PartyPreset.OneVsOne;
        public bool Away { get; private set; }
        public int Revision { get; private set; }
        public string ChatDraft { get; set; } = "";
        public bool ChatFailed { get; private set; }
        public bool ChatPending { get; private set; }
        public int ChatRevision { get; private set; }
        public int ChatUnread { get; private set; }
        public string ChatNotice { get; private set; } = "";
        public int ChatWaitSeconds => Mathf.Max(0, Mathf.CeilToInt(chatAllowedAt - Time.unscaledTime));
        /// <summary>The party channel (this player's inbox) answered its last read.</summary>
        public bool ChannelUp { get; private set; }
        public PartyRotation Rotation { get; private set; }
        public bool Wagered { get; private set; }
        /// <summary>The leader stakes the party's next match (or not).</summary>
        public void SetWagered(bool wagered)
        {
            if (!IsLeader || Wagered == wagered) return;
            Wagered = wagered;
            Revision++;
            if (InParty) _ = Write(Channel(LobbyId), "wagered", wagered ? "1" : null);
        }
        public bool CupMatch { get; private set; }
        public Dictionary<string, int> MatchTeams { get; } = new Dictionary<string, int>();
        public int MatchTeamSize { get; private set; }
        public string MatchmakingNotice { get; private set; } = "";
        public string LocalHostQualityJson { get; private set; } = "";

        float chatAllowedAt, searchStartedAt = -1f, journeyStartedAt = -1f;
        /// <summary>The matchmaking ticket of the running search (a network check reads it by name).</summary>
        string searchTicket, matchQueue;
        int searchGeneration;
        const string CodeKey = "code";
        static PartyPreset takenPreset;
        static bool takenVersus;

        /// <summary>The party lives beside the world from the start, with its notices (SocialNotice brings it).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            var social = new GameObject("Party");
            DontDestroyOnLoad(social);
            social.AddComponent<SocialNotice>();
        }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // == Who is here ============================================================

        static string Me => PlayFabAccount.Instance.PlayerId ?? "";
        /// <summary>This player opened (by inviting) or joined a party.</summary>
        public bool InParty => Members.Count > 0;
        public PartyMember Leader => Members.Find(m => m.IsLeader);
        public bool IsLeader => !InParty || Leader?.id == Me;
        public string LeaderName => Leader?.name ?? "";
        public bool PartyLive => InParty && Members.All(m => m.connected);
        public bool PartyOpen => InParty || PendingInvite != null || JoinRequests.Count > 0;
        public int OnlineCount => Friends.Count(f => IsOnline(f.id));
        public PartyMember Member(string id) => Members.Find(m => m.id == id);
        public bool IsMember(string id) => Member(id) != null;
        public bool IsMember(Friend friend) => friend != null && IsMember(friend.id);
        public bool IsInvited(string id) => invited.Contains(id);
        public bool IsConfirmed(string id) => confirmed.Contains(id);
        public bool IsOnline(string id) => online.Contains(id) || (Member(id)?.connected ?? false);
        public bool SameGameVersion(string id) => true;
        public bool Arriving(string id) => invited.Contains(id) && !IsMember(id);
        public PartyMemberState StateOf(PartyMember member) =>
            member == null || !member.connected ? PartyMemberState.Lost
            : member.id == Me && Away ? PartyMemberState.Away : PartyMemberState.Together;
        public string StatusOf(PartyMember member) => member == null ? "" : StateOf(member).ToString();
        public string StatusOf(Friend friend) =>
            friend == null ? "" : IsMember(friend.id) ? StatusOf(Member(friend.id)) : IsOnline(friend.id) ? "Online" : "Not online";
        public string LabelOf(PartyMember member) => member == null ? "" : member.IsLeader ? member.name + " (leader)" : member.name;
        public string CannotLead(PartyMember member) =>
            member == null ? "Not in this party." : !member.connected ? member.name + " is not connected." : null;
        public bool CanRequestParty(Friend friend) => friend != null && !InParty && JoinRequested == null && !IsMember(friend.id);
        public bool CanWatchMatch => !MatchmakingActive;
        public string Where => OnlineRoom.Active ? (OnlineRoom.InHangout ? "commons" : "room") : "menu";

        public static bool OnMenus(out Courtyard world)
        {
            world = FindFirstObjectByType<Courtyard>();
            return world != null && world.Menu != null && !OnlineRoom.Playing;
        }

        public static PartyPreset TakePreset() { var value = takenPreset; takenPreset = PartyPreset.None; return value; }
        public static bool TakeVersus() { bool value = takenVersus; takenVersus = false; return value; }

        // == Friends ===============================================================

        public void EnsureFriends() { if (!FriendsLoaded) _ = RefreshFriends(); }

        /// <summary>Friends, their online state and the friend requests waiting for this player.</summary>
        public async Task RefreshFriends()
        {
            if (!PlayFabAccount.Instance.SignedIn) return;
            try
            {
                var overview = await CommunitySocial.Read<CommunitySocial.Overview>("/API/Friends/List");
                Friends.Clear();
                Requests.Clear();
                online.Clear();
                confirmed.Clear();
                foreach (var player in overview.players ?? Array.Empty<CommunitySocial.Player>())
                {
                    if (player == null || string.IsNullOrEmpty(player.id)) continue;
                    if (player.status == "incoming") Requests.Add(new FriendRequest { id = player.id, name = player.name });
                    else if (player.status == "friend" || player.status == "outgoing") Friends.Add(new Friend { id = player.id, name = player.name });
                    if (player.status == "friend") confirmed.Add(player.id);
                    if (player.online) online.Add(player.id);
                }
                FriendsLoaded = true;
                Revision++;
            }
            catch (Exception error) { Debug.LogWarning("[Party] friends not loaded: " + error.GetType().Name); }
        }

        /// <summary>Sends a friend request by wizard name; null on success, else why not.</summary>
        public async Task<string> AddFriend(string name)
        {
            if (!PlayFabAccount.Instance.SignedIn) return "Sign in to add friends.";
            if (!PlayerIdentity.Valid(name)) return "That is not a wizard name.";
            try
            {
                var result = await CommunitySocial.Read<CommunitySocial.RequestResult>("/API/Friends/Request", new CommunitySocial.NamedRequest { name = name });
                await RefreshFriends();
                return result.status == "sent" || result.status == "friend" ? null : "No wizard answers to that name.";
            }
            catch (Exception error) { return "Could not send the request (" + error.GetType().Name + ")."; }
        }

        public Task<string> RemoveFriend(string id) => RemoveFriend(Friends.Find(f => f.id == id));
        public async Task<string> RemoveFriend(Friend friend)
        {
            if (friend == null || !PlayFabAccount.Instance.SignedIn) return "No such friend.";
            try
            {
                await CommunitySocial.Request("/API/Friends/Remove", new CommunitySocial.Body { id = friend.id });
                Friends.RemoveAll(f => f.id == friend.id);
                confirmed.Remove(friend.id);
                Revision++;
                return null;
            }
            catch (Exception error) { return "Could not remove that friend (" + error.GetType().Name + ")."; }
        }

        public async Task<string> AcceptRequest(FriendRequest request)
        {
            if (request == null) return "No such request.";
            try
            {
                await CommunitySocial.Request("/API/Friends/Accept", new CommunitySocial.Body { id = request.id });
                Requests.Remove(request);
                await RefreshFriends();
                return null;
            }
            catch (Exception error) { return "Could not accept the request (" + error.GetType().Name + ")."; }
        }

        /// <summary>Sends a friend request to a player by id (a coroutine for the menus).</summary>
        public IEnumerator Request(string id)
        {
            if (string.IsNullOrEmpty(id) || !PlayFabAccount.Instance.SignedIn) yield break;
            Task sending = CommunitySocial.Request("/API/Friends/Request", new CommunitySocial.Body { id = id });
            while (!sending.IsCompleted) yield return null;
            if (sending.IsFaulted) Debug.LogWarning("[Party] friend request failed: " + sending.Exception?.GetBaseException().GetType().Name);
            Task refresh = RefreshFriends();
            while (!refresh.IsCompleted) yield return null;
        }

        /// <summary>Accepts or ignores a friend request (a coroutine for the menus).</summary>
        public IEnumerator ResolveRequest(string id, bool accept)
        {
            FriendRequest request = Requests.Find(r => r.id == id);
            if (request == null) yield break;
            if (!accept) { Requests.Remove(request); Revision++; yield break; }
            Task<string> accepting = AcceptRequest(request);
            while (!accepting.IsCompleted) yield return null;
        }

        // == The party =============================================================

        // The party's channel is a PlayFab lobby arranged on the party's code: "leader" holds the
        // leader's account, "m:<account>" each member's name, "c:<time>" the chat lines. Each player
        // has an inbox lobby arranged on its account, where invites and join requests arrive.
        static string Inbox(string player) => "inbox/" + player;
        static string Channel(string lobby) => "party/" + lobby;
        readonly Dictionary<string, string> lobbyIds = new Dictionary<string, string>();
        string declinedLobby;
        float nextPoll, nextFriends;
        bool polling;

        async Task<string> LobbyOf(string arrangement)
        {
            if (lobbyIds.TryGetValue(arrangement, out string id)) return id;
            var joined = await Matchmaking().Request<JoinLobbyResult>(new JoinArrangedLobbyRequest { ArrangementString = arrangement });
            return lobbyIds[arrangement] = joined.LobbyId;
        }

        async Task Write(string arrangement, string key, string value) =>
            await Matchmaking().Request<LobbyEmptyResult>(new UpdateLobbyRequest
            {
                LobbyId = await LobbyOf(arrangement), LobbyData = new Dictionary<string, string> { [key] = value }
            });

        async Task<Dictionary<string, string>> Read(string arrangement) =>
            (await Matchmaking().Request<GetLobbyResult>(new GetLobbyRequest { LobbyId = await LobbyOf(arrangement) })).Lobby?.LobbyData
            ?? new Dictionary<string, string>();

        void Update()
        {
            TickRotation();
            if (polling || Time.unscaledTime < nextPoll || !PlayFabAccount.Instance.SignedIn) return;
            nextPoll = Time.unscaledTime + 2f;
            // Friends' requests and who is online change on the others' side: read them every few seconds.
            if (Time.unscaledTime >= nextFriends) { nextFriends = Time.unscaledTime + 6f; _ = RefreshFriends(); }
            _ = Poll();
        }

        /// <summary>Reads this player's inbox (invites, join requests, answers) and the party's channel.</summary>
        async Task Poll()
        {
            polling = true;
            try
            {
                var inbox = await Read(Inbox(Me));
                ChannelUp = true;
                if (inbox.TryGetValue("invite", out string json) && JsonUtility.FromJson<PendingPartyInvite>(json) is PendingPartyInvite invite
                    && !string.IsNullOrEmpty(invite.lobbyId) && invite.lobbyId != LobbyId && invite.lobbyId != declinedLobby)
                {
                    if (JoinRequested is PartyJoinOutgoing outgoing && outgoing.player == invite.fromId)
                    {
                        outgoing.status = PartyJoinRequest.StatusApproved;
                        outgoing.lobbyId = invite.lobbyId;
                        PendingInvite = invite;
                        await AcceptInvite();
                        JoinRequested = null;
                    }
                    else if (PendingInvite?.lobbyId != invite.lobbyId) { PendingInvite = invite; Revision++; }
                }
                foreach (var pair in inbox)
                {
                    if (!pair.Key.StartsWith("request:", StringComparison.Ordinal) || pair.Value == null) continue;
                    var request = JsonUtility.FromJson<PartyJoinRequest>(pair.Value);
                    if (request != null && request.status == PartyJoinRequest.StatusPending && !JoinRequests.Exists(r => r.id == request.id) && !IsMember(request.player))
                    { JoinRequests.Add(request); Revision++; }
                }
                if (!string.IsNullOrEmpty(LobbyId) && Members.Count > 0) ReadChannel(await Read(Channel(LobbyId)));
            }
            catch (Exception error) { ChannelUp = false; Debug.LogWarning("[Party] channel not read: " + error.GetType().Name); }
            finally { polling = false; }
        }

        void ReadChannel(Dictionary<string, string> channel)
        {
            channel.TryGetValue("leader", out string leader);
            Wagered = channel.ContainsKey("wagered");
            var members = new List<PartyMember>();
            foreach (var pair in channel)
                if (pair.Key.StartsWith("m:", StringComparison.Ordinal) && pair.Value != null)
                {
                    string id = pair.Key.Substring(2);
                    var known = Member(id);
                    members.Add(new PartyMember { id = id, name = pair.Value, IsLeader = id == leader, connected = true,
                        seat = known?.seat ?? -1, state = known?.state ?? "" });
                }
            if (!members.Exists(m => m.id == Me)) { ClearParty(); return; }
            string before = Leader?.id;
            bool changed = members.Count != Members.Count || members.Exists(m => Member(m.id) == null) || before != leader;
            Members.Clear();
            Members.AddRange(members.OrderBy(m => m.IsLeader ? 0 : 1).ThenBy(m => m.id, StringComparer.Ordinal));
            foreach (var m in Members) if (m.id != Me) invited.Remove(m.id);
            if (before != null && before != leader && Leader != null)
            {
                LeaderNoticeTitle = Leader.name + " leads the party";
                LeaderNotice = Leader.name + " now starts the party's matches.";
                LeaderNoticeRevision++;
            }
            var lines = channel.Where(pair => pair.Key.StartsWith("c:", StringComparison.Ordinal) && pair.Value != null)
                .OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => JsonUtility.FromJson<ChatLine>(pair.Value))
                .Where(line => line != null).ToList();
            int fresh = lines.Skip(Math.Max(0, lines.Count - MaxChat)).Count(line => !ChatLines.Exists(old => old.player == line.player && old.at == line.at));
            if (fresh > 0)
            {
                ChatLines.Clear();
                ChatLines.AddRange(lines.Skip(Math.Max(0, lines.Count - MaxChat)));
                ChatUnread += fresh;
                ChatRevision++;
            }
            ReadRotation(channel);
            if (changed) Revision++;
        }

        void ClearParty()
        {
            Members.Clear();
            invited.Clear();
            JoinRequests.Clear();
            LobbyId = "";
            Rotation = null; publishedRotation = -1; wantsWaiting = null;
            Revision++;
        }

        void EnsureSelf()
        {
            if (Members.Count > 0) return;
            Members.Add(new PartyMember { id = Me, name = PlayerIdentity.Current ?? "", IsLeader = true });
            if (string.IsNullOrEmpty(LobbyId)) LobbyId = NetworkProtocol.RandomCode();
        }

        /// <summary>Opens this player's party channel (as its leader) if it has none.</summary>
        async Task OpenChannel()
        {
            bool fresh = Members.Count == 0;
            if (!fresh) return;
            if (string.IsNullOrEmpty(LobbyId)) LobbyId = NetworkProtocol.RandomCode();
            await Write(Channel(LobbyId), "leader", Me);
            await Write(Channel(LobbyId), "m:" + Me, PlayerIdentity.Current ?? "");
            EnsureSelf();
        }

        public Task<string> InviteFriend(string id) => InviteFriend(Friends.Find(f => f.id == id));
        /// <summary>Invites a friend to this party; null once sent.</summary>
        public async Task<string> InviteFriend(Friend friend)
        {
            if (friend == null) return "No such friend.";
            if (!IsLeader) return "Only the party leader invites.";
            if (Members.Count >= MaxMembers) return "The party is full.";
            try
            {
                await OpenChannel();
                await Write(Inbox(friend.id), "invite", JsonUtility.ToJson(new PendingPartyInvite
                {
                    from = PlayerIdentity.Current ?? "", fromId = Me, lobbyId = LobbyId
                }));
                invited.Add(friend.id);
                Revision++;
                return null;
            }
            catch (Exception error) { return "The invite did not reach " + friend.name + " (" + error.GetType().Name + ")."; }
        }

        public async Task<string> AcceptInvite()
        {
            var invite = PendingInvite;
            if (invite == null) return "No invite to accept.";
            try
            {
                if (Members.Count > 0) await LeaveParty();
                await Write(Channel(invite.lobbyId), "m:" + Me, PlayerIdentity.Current ?? "");
                await Write(Inbox(Me), "invite", null);
            }
            catch (Exception error) { return "Could not join the party (" + error.GetType().Name + ")."; }
            PendingInvite = null;
            LobbyId = invite.lobbyId ?? "";
            Members.Clear();
            Members.Add(new PartyMember { id = invite.fromId, name = invite.from, IsLeader = true });
            Members.Add(new PartyMember { id = Me, name = PlayerIdentity.Current ?? "" });
            if (OnlineRoom.Playing) AcceptedInviteAfterMatch = invite;
            AcceptedName = invite.from ?? "";
            AcceptedWho = invite.fromId ?? "";
            AcceptedRevision++;
            Revision++;
            return null;
        }

        public void DeclineInvite()
        {
            if (PendingInvite == null) return;
            declinedLobby = PendingInvite.lobbyId;
            PendingInvite = null;
            Revision++;
            _ = Write(Inbox(Me), "invite", null);
        }

        /// <summary>Asks a friend's party to take this player in; null once asked.</summary>
        public async Task<string> RequestFriendParty(Friend friend)
        {
            if (!CanRequestParty(friend)) return "You cannot ask to join that party now.";
            var request = new PartyJoinOutgoing { id = Guid.NewGuid().ToString("N"), player = friend.id, name = friend.name, friendName = friend.name };
            try
            {
                await Write(Inbox(friend.id), "request:" + Me, JsonUtility.ToJson(new PartyJoinRequest
                {
                    id = request.id, player = Me, name = PlayerIdentity.Current ?? ""
                }));
            }
            catch (Exception error) { return "The request did not reach " + friend.name + " (" + error.GetType().Name + ")."; }
            JoinRequested = request;
            Revision++;
            return null;
        }

        public async Task<string> CancelPartyJoinRequest()
        {
            var request = JoinRequested;
            JoinRequested = null;
            Revision++;
            if (request == null) return null;
            try { await Write(Inbox(request.player), "request:" + Me, null); return null; }
            catch (Exception error) { return "Could not withdraw the request (" + error.GetType().Name + ")."; }
        }

        /// <summary>The leader answers a join request: an approval is an invite the asker takes at once.</summary>
        public async Task<string> DecidePartyJoinRequest(PartyJoinRequest request, bool approved)
        {
            if (request == null || !JoinRequests.Contains(request)) return "No such request.";
            if (!IsLeader) return "Only the party leader decides.";
            request.status = approved ? PartyJoinRequest.StatusApproved : PartyJoinRequest.StatusDeclined;
            JoinRequests.Remove(request);
            try
            {
                await Write(Inbox(Me), "request:" + request.player, null);
                if (approved)
                {
                    await OpenChannel();
                    await Write(Inbox(request.player), "invite", JsonUtility.ToJson(new PendingPartyInvite
                    {
                        from = PlayerIdentity.Current ?? "", fromId = Me, lobbyId = LobbyId
                    }));
                    invited.Add(request.player);
                    AcceptedName = request.name ?? "";
                    AcceptedWho = request.player ?? "";
                    AcceptedRevision++;
                }
            }
            catch (Exception error) { return "The answer did not reach " + request.name + " (" + error.GetType().Name + ")."; }
            Revision++;
            return null;
        }

        public Task<string> RespondToJoinRequest(string id, bool approved) =>
            DecidePartyJoinRequest(JoinRequests.Find(r => r.id == id), approved);

        public void DismissAcceptedInviteAfterMatch() { AcceptedInviteAfterMatch = null; Revision++; }

        public async Task<string> MakeLeader(PartyMember member)
        {
            string problem = !IsLeader ? "Only the party leader hands over the lead." : CannotLead(member);
            if (problem != null) return problem;
            try { await Write(Channel(LobbyId), "leader", member.id); }
            catch (Exception error) { return "The lead did not pass (" + error.GetType().Name + ")."; }
            foreach (var m in Members) m.IsLeader = m == member;
            LeaderNoticeTitle = member.name + " leads the party";
            LeaderNotice = member.name + " now starts the party's matches.";
            LeaderNoticeRevision++;
            Revision++;
            return null;
        }

        /// <summary>The leader leaves: the lead goes to <paramref name="next"/> first.</summary>
        public async Task HandOffLeadership(PartyMember next)
        {
            if (next != null && IsLeader) await MakeLeader(next);
            await LeaveParty();
        }

        public Task LeaveAndEnd() => LeaveParty();

        public async Task<string> Kick(PartyMember member)
        {
            if (!IsLeader || member == null || member.id == Me) return "You cannot remove that member.";
            try { await Write(Channel(LobbyId), "m:" + member.id, null); }
            catch (Exception error) { return "Could not remove " + member.name + " (" + error.GetType().Name + ")."; }
            Members.Remove(member);
            invited.Remove(member.id);
            Revision++;
            return null;
        }

        /// <summary>Leaves the party; a leader with others behind hands the lead to the next first.</summary>
        public async Task LeaveParty()
        {
            CancelMatchmaking();
            string lobby = LobbyId; // the rotation goes on for those who stay
            var next = IsLeader ? Members.Find(m => m.id != Me) : null;
            ClearParty();
            if (!string.IsNullOrEmpty(lobby))
            {
                try
                {
                    if (next != null) await Write(Channel(lobby), "leader", next.id);
                    await Write(Channel(lobby), "m:" + Me, null);
                    Debug.Log("torrinex-party-qa-lobby-left:" + lobby);
                }
                catch (Exception error) { Debug.LogWarning("[Party] leave not recorded: " + error.GetType().Name); }
            }
            if (OnlineRoom.Active && OnlineRoom.Instance.PartyRoom) await OnlineRoom.Instance.Leave("");
        }

        public void LeaveToMenu() => _ = LeaveParty();

        public IEnumerator Transfer(string id)
        {
            Task<string> handing = MakeLeader(Member(id));
            while (!handing.IsCompleted) yield return null;
        }

        public IEnumerator Remove(string id)
        {
            Task<string> removing = Kick(Member(id));
            while (!removing.IsCompleted) yield return null;
        }

        public async Task<bool> Invite(Friend friend) => await InviteFriend(friend) == null;
        public Task<bool> Invite(string id) => Invite(Friends.Find(f => f.id == id));

        /// <summary>This player's approved request to join another party, and whether the join runs.</summary>
        bool JoinApproved => JoinRequested is PartyJoinOutgoing && JoinRequested.status == PartyJoinRequest.StatusApproved;
        public bool ApprovedPartyJoinInProgress => JoinApproved && OnlineRoom.Active && !OnlineRoom.Instance.PartyRoom;
        public bool ApprovedPartyJoinWillAutoJoin => JoinApproved && !OnlineRoom.Active;
        public bool ApprovedPartyJoinNeedsRetry => JoinApproved && !ApprovedPartyJoinInProgress && !ApprovedPartyJoinWillAutoJoin;

        public void RetryApprovedPartyJoin()
        {
            if (!JoinApproved || !(JoinRequested is PartyJoinOutgoing outgoing) || string.IsNullOrEmpty(outgoing.lobbyId)) return;
            if (OnMenus(out Courtyard world)) OnlineRoom.Get().Join(world, outgoing.lobbyId);
        }

        public void WithdrawPartyJoinRequest() => _ = CancelPartyJoinRequest();

        /// <summary>From a party room: leave it and search again as this party.</summary>
        public void LeaveAndSearchAgain()
        {
            if (OnlineRoom.Active) OnlineRoom.Instance.LeaveAndFindMatch();
        }

        /// <summary>From the menus: the party's last search again.</summary>
        public void SearchAgainOnMenus() => _ = FindTeamMatch(CupMatch, Mathf.Max(1, MatchTeamSize));

        public void BackToHangout()
        {
            if (!OnlineRoom.Active || !OnlineRoom.Instance.PartyRoom || !OnlineRoom.Instance.IsHost) return;
            OnlineRoom.Instance.MoveParty(true);
        }

        public void StepAwayFromPartyRoom() { Away = true; Revision++; }
        public void SetAway(bool away) { Away = away; Revision++; }
        public void ResumePartyRoom() { Away = false; Revision++; }
        public void ReportPartyMess() => Debug.LogWarning("[Party] reported: " + LobbyId + " members=" + string.Join(",", Members.Select(m => m.id)));
        public void RevealCodeTemporarily() => Revision++;

        // == Chat ==================================================================

        public bool ChatMuted(string player) => muted.Contains(player);
        public void SetChatMute(string player, bool mute) { if (mute) muted.Add(player); else muted.Remove(player); ChatRevision++; }
        public void ReadChat() => ChatUnread = 0;

        /// <summary>Sends a party chat line; "" once sent, else why not.</summary>
        public string SendPartyChat(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || text.Length > 160) return "Write a message of up to 160 letters.";
            if (!InParty) return "You are not in a party.";
            if (Time.unscaledTime < chatAllowedAt) return "Wait " + ChatWaitSeconds + " seconds.";
            chatAllowedAt = Time.unscaledTime + 1f;
            var line = new ChatLine { player = Me, name = PlayerIdentity.Current ?? "", text = text,
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d, status = "sent" };
            ChatLines.Add(line);
            if (ChatLines.Count > MaxChat) ChatLines.RemoveAt(0);
            ChatRevision++;
            ChatPending = true;
            _ = PostChat(line);
            return "";
        }

        async Task PostChat(ChatLine line)
        {
            try
            {
                await Write(Channel(LobbyId), "c:" + ((long)(line.at * 1000)).ToString("D15") + ":" + Me, JsonUtility.ToJson(line));
                ChatFailed = false;
            }
            catch (Exception error)
            {
                line.status = "failed";
                ChatFailed = true;
                ChatNotice = "The message was not delivered (" + error.GetType().Name + ").";
            }
            finally { ChatPending = false; ChatRevision++; }
        }

        /// <summary>Sends the draft that failed again; "" once sent, else why not.</summary>
        public Task<string> RetryPendingChatAsync()
        {
            string failure = SendPartyChat(ChatDraft);
            ChatFailed = failure.Length > 0;
            ChatNotice = failure;
            if (!ChatFailed) ChatDraft = "";
            return Task.FromResult(failure);
        }

        public Task<string> DiscardPendingChatAsync()
        {
            ChatDraft = "";
            ChatFailed = ChatPending = false;
            ChatNotice = "";
            ChatRevision++;
            return Task.FromResult("");
        }

        public bool SendChat(string text)
        {
            string failure = SendPartyChat(text);
            ChatNotice = failure;
            ChatFailed = failure.Length > 0;
            if (!ChatFailed) ChatDraft = "";
            return !ChatFailed;
        }

        // == Team search ===========================================================

        public bool MatchmakingActive => searchStartedAt >= 0f;
        public bool Searching => MatchmakingActive;
        public bool CanCancelMatchmaking => MatchmakingActive && IsLeader;
        public float SearchSeconds => searchStartedAt < 0f ? 0f : Time.unscaledTime - searchStartedAt;
        public string SearchTitle => MatchmakingActive ? "Finding a " + MatchSizeLabel + " match" : "";
        public string MatchSizeLabel => MatchTeamSize + "v" + MatchTeamSize;
        public string CannotQueueReason =>
            !IsLeader ? LeaderName + " starts the search." : Members.Count > 4 ? "A party of more than four cannot queue." : null;
        public Journey CurrentJourney => MatchmakingActive ? new Journey { title = SearchTitle, detail = MatchmakingNotice } : null;
        public float JourneySeconds => journeyStartedAt < 0f ? 0f : Time.unscaledTime - journeyStartedAt;

        /// <summary>Queues the party for a team match; null once searching, else why not.</summary>
        public async Task<string> FindTeamMatch(bool cup, int teamSize)
        {
            string reason = CannotQueueReason;
            if (reason != null) return reason;
            if (MatchmakingActive) return "The party is already searching.";
            if (!PlayFabAccount.Instance.SignedIn) return "Sign in to search for a match.";
            CupMatch = cup;
            MatchTeamSize = Teams.ClampTeamSize(Mathf.Max(teamSize, InParty ? Members.Count : 1));
            searchStartedAt = journeyStartedAt = Time.unscaledTime;
            MatchmakingNotice = "Searching for wizards.";
            MatchTeams.Clear();
            Revision++;
            int search = ++searchGeneration;
            matchQueue = (cup ? "cup-" : "team-") + MatchTeamSize;
            try
            {
                var ticket = await Matchmaking().Request<CreateMatchmakingTicketResult>(
                    new CreateMatchmakingTicketRequest { QueueName = matchQueue });
                if (search != searchGeneration) return null;
                searchTicket = ticket.TicketId;
                _ = FollowTicket(search, matchQueue, searchTicket);
                return null;
            }
            catch (Exception error)
            {
                if (search == searchGeneration) searchStartedAt = journeyStartedAt = -1f;
                Debug.LogWarning("[Party] team search did not start: " + error.GetType().Name);
                return "The team search could not start. Try again.";
            }
        }

        IMatchmakingBackend Matchmaking() =>
            new MatchmakingBackend(new PlayFabMultiplayerInstanceAPI(PlayFabAccount.Instance.Settings, PlayFabAccount.Instance.Context));

        /// <summary>
        /// Waits for the ticket's match, then meets the matched players in the match's lobby: each
        /// posts its account; the first entity hosts the match room with their roster and posts its
        /// code, which the others join.
        /// </summary>
        async Task FollowTicket(int search, string queue, string ticketId)
        {
            var backend = Matchmaking();
            try
            {
                string matchId = null;
                while (search == searchGeneration && matchId == null)
                {
                    await Task.Delay(3000);
                    if (search != searchGeneration) return;
                    var ticket = await backend.Request<GetMatchmakingTicketResult>(
                        new GetMatchmakingTicketRequest { QueueName = queue, TicketId = ticketId });
                    if (ticket.Status == "Canceled") { if (search == searchGeneration) MatchStartupFailed("The search was cancelled."); return; }
                    if (ticket.Status == "Matched") matchId = ticket.MatchId;
                }
                if (search != searchGeneration) return;
                var match = await backend.Request<GetMatchResult>(new GetMatchRequest { QueueName = queue, MatchId = matchId });
                var entities = match.Members.Select(m => m.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
                string me = PlayFabAccount.Instance.Context.EntityId;
                MatchmakingNotice = entities.Count + " wizards found. Opening the match room.";
                var lobby = await backend.Request<JoinLobbyResult>(new JoinArrangedLobbyRequest
                {
                    ArrangementString = matchId, MaxPlayers = (uint)entities.Count,
                    MemberEntity = new EntityKey { Id = me, Type = PlayFabAccount.Instance.Context.EntityType ?? "title_player_account" }
                });
                await backend.Request<LobbyEmptyResult>(new UpdateLobbyRequest
                {
                    LobbyId = lobby.LobbyId, LobbyData = new Dictionary<string, string> { [me] = Me }
                });
                bool host = entities.Count > 0 && entities[0] == me;
                float deadline = Time.unscaledTime + OnlineRoom.MatchDeadlineSeconds;
                Dictionary<string, string> data = null;
                while (search == searchGeneration && Time.unscaledTime < deadline)
                {
                    data = (await backend.Request<GetLobbyResult>(new GetLobbyRequest { LobbyId = lobby.LobbyId })).Lobby.LobbyData;
                    if (host ? entities.All(data.ContainsKey) : data.ContainsKey(CodeKey)) break;
                    await Task.Delay(1000);
                }
                if (search != searchGeneration) return;
                if (data == null || (host ? !entities.All(data.ContainsKey) : !data.ContainsKey(CodeKey)))
                { MatchStartupFailed("The matched wizards did not all arrive."); return; }
                MatchTeams.Clear();
                for (int i = 0; i < entities.Count; i++) MatchTeams[data[entities[i]]] = i % 2;
                if (!OnMenus(out Courtyard world)) { MatchStartupFailed("Return to the menus to take the match."); return; }
                if (!host)
                {
                    PartyMatchStarting();
                    OnlineRoom.Get().JoinFollowedPartyRoom(world, data[CodeKey], null);
                    return;
                }
                OnlineRoom room = OnlineRoom.Get();
                room.HostRoster(world, null, new Dictionary<string, int>(MatchTeams));
                while (search == searchGeneration && Time.unscaledTime < deadline
                    && (string.IsNullOrEmpty(room.Code) || room.Phase != RoomPhase.Waiting) && string.IsNullOrEmpty(room.Error))
                    await Task.Yield();
                if (search != searchGeneration) return;
                if (string.IsNullOrEmpty(room.Code)) { MatchStartupFailed(room.Error ?? "The match room did not open."); return; }
                await backend.Request<LobbyEmptyResult>(new UpdateLobbyRequest
                {
                    LobbyId = lobby.LobbyId, LobbyData = new Dictionary<string, string> { [CodeKey] = room.Code }
                });
                PartyMatchStarting();
            }
            catch (Exception error)
            {
                if (search != searchGeneration) return;
                Debug.LogWarning("[Party] team search failed: " + error.GetType().Name + ": " + error.Message);
                MatchStartupFailed("The team search failed. Try again.");
            }
        }

        public void CancelMatchmaking()
        {
            if (!MatchmakingActive) return;
            searchGeneration++;
            searchStartedAt = journeyStartedAt = -1f;
            MatchmakingNotice = "";
            string ticket = searchTicket, queue = matchQueue;
            searchTicket = null;
            if (!string.IsNullOrEmpty(ticket))
                _ = Matchmaking().Request<CancelMatchmakingTicketResult>(new CancelMatchmakingTicketRequest { QueueName = queue, TicketId = ticket })
                    .ContinueWith(t => { if (t.IsFaulted) Debug.LogWarning("[Party] ticket not cancelled: " + t.Exception.GetBaseException().GetType().Name); });
            Revision++;
        }

        public void RestartMatchmakingNow()
        {
            if (!MatchmakingActive) return;
            bool cup = CupMatch; int size = MatchTeamSize;
            CancelMatchmaking();
            _ = FindTeamMatch(cup, size);
        }

        public void QueueDedicated() => _ = FindTeamMatch(false, Mathf.Max(1, Members.Count));

        public void StartPartyMatch(PartyPreset preset, bool versus)
        {
            LastPreset = preset;
            takenPreset = preset;
            takenVersus = versus;
            Revision++;
        }

        /// <summary>Asks for a party match set up as the preset (the same one again, or another).</summary>
        public void Request(PartyPreset preset) => StartPartyMatch(preset, false);

        public void PartyMatchStarting()
        {
            searchGeneration++;
            searchStartedAt = journeyStartedAt = -1f;
            searchTicket = null;
            MatchmakingNotice = "";
        }

        public void MatchStartupFailed(string message)
        {
            searchGeneration++;
            searchTicket = null;
            searchStartedAt = journeyStartedAt = -1f;
            MatchmakingNotice = message ?? "";
            Revision++;
        }

        public void ConnectionPrivacyRejected(string code, string rotationSession, bool matchRoom) =>
            MatchStartupFailed(OnlineRoom.Instance?.Error);

        public void ConnectionRelayStartFailed(string code, string rotationSession, bool matchRoom) =>
            MatchStartupFailed(OnlineRoom.Instance?.Error);

        // == Sparring ==============================================================

        public bool SparringOfferPossible => false;
        public bool SparringOfferDue => false;
        public void AcceptSparring(Courtyard world, string notice = null) => OnlineRoom.Get().FindMatch(world, 2);
        public void DeclineSparring() => Revision++;

        // == Rotation ==============================================================

        public bool RotationActive => Rotation != null;
        public string RotationNextStep => RotationActive ? RotationExplanation : "";
        public bool RotationCanEdit => RotationActive && IsLeader;
        public bool RotationLocallyStopped { get; private set; }
        public bool RotationTeamRequestPending { get; private set; }
        public bool WantsRotationWaiting { get; private set; }
        public bool RotationWaitingPending { get; private set; }
        public bool RotationWatchingAfterRound { get; private set; }
        public bool RotationWatchingTransition { get; private set; }
        public bool CanChooseRotationWaiting => RotationActive && !RotationWaitingPending;
        public bool CanStartRotationRound => RotationActive && IsLeader && !RotationLocallyStopped && Rotation.countdownAt == 0 && Rotation.CanBeginRound(Members.Select(m => m.id));
        public bool CanEndInterruptedRotation => RotationActive && IsLeader && RotationLocallyStopped;
        public bool CanRejoinRotation => RotationActive && RotationLocallyStopped;
        public int RotationCountdown => Rotation == null ? 0 : SecondsUntil(Rotation.countdownAt > 0 ? Rotation.countdownAt : Rotation.advanceAt);
        public int RotationJoiningSecondsLeft => Rotation?.phase == PartyRotation.Starting ? SecondsUntil(Rotation.startingAt + PartyRotation.JoiningTimeoutSeconds * 1000L) : 0;
        public string RotationExplanation => RotationLocallyStopped ? "You left this rotation." : RotationActive ? "The rotation goes on between rounds." : "";
        public string RotationLabel(string id) => IsMember(id) ? LabelOf(Member(id)) : id;
        public bool CanChooseRotationTeam(int team) => RotationActive && team >= 0 && team <= 1;

        public void OpenRotation(int size) { if (IsLeader && InParty) { Rotation = PartyRotation.Create(Members.Select(m => m.id), size, new System.Random()); RotationLocallyStopped = false; wantsWaiting = null; Revision++; } }
        /// <summary>Leaves the finished round's room for the party's lineup.</summary>
        public void OpenRotationLineup()
        {
            OnlineRoom room = OnlineRoom.Instance;
            if (RotationActive && !rotationMoving && OnlineRoom.Active && room != null && room.RotationRoom) _ = LeaveRound(room);
            Revision++;
        }
        public void StartRotationRound() // the leader starts the countdown; the round begins when it runs out
        {
            if (!CanStartRotationRound) return;
            Rotation.countdownAt = Now + PartyRotation.StartCountdownSeconds * 1000L; Rotation.revision++; Revision++;
        }
        public void NextRotationRound()
        {
            if (!RotationCanEdit) return;
            if (Rotation.phase == PartyRotation.Resolving) { Rotation.OpenNextRound(Members.Select(m => m.id)); Revision++; }
            else StartRotationRound();
        }
        public void PauseRotationCountdown()
        {
            if (!RotationCanEdit || Rotation.countdownAt == 0 && Rotation.advanceAt == 0) return;
            Rotation.countdownAt = Rotation.advanceAt = 0; Rotation.autoAdvance = false; Rotation.revision++; Revision++;
        }
        public void StopRotation()
        {
            if (Rotation == null) return;
            if (IsLeader && InParty) Publish("rotation", null);
            Rotation = null; publishedRotation = -1; Revision++;
        }
        public void EndRotation() => StopRotation();
        public void SetRotationSize(int size) { if (RotationCanEdit && Rotation.SetSize(size, Members.Select(m => m.id))) Revision++; }
        public void SetRotationMode(int step) { if (RotationCanEdit) Revision++; } // one rule is played: PartyRotation.mode
        public void SetRotationMap(int map) { if (RotationCanEdit && Rotation.phase == PartyRotation.Open && map is >= 0 and <= 2 && map != Rotation.field) { Rotation.field = map; Rotation.revision++; Revision++; } }
        public void SetRotationWaiting(bool waiting) // volunteers for a seat (true) or withdraws
        {
            if (Rotation == null) return;
            string token = waiting ? Rotation.ChoiceToken(Me) : null;
            wantsWaiting = waiting;
            if (IsLeader) Choose(Me, token ?? "");
            else RotationWaitingPending = Rotation.Participating(Me) != waiting;
            if (InParty) Publish("w:" + Me, token);
            Revision++;
        }
        public void SetWantsRotationWaiting(bool wants) { WantsRotationWaiting = wants; Revision++; }
        public void ChooseNextTeam(int team) { if (CanChooseRotationTeam(team)) { RotationTeamRequestPending = true; Revision++; } }
        public void SwapRotationMembers(string first, string second) { if (RotationCanEdit && IsMember(first) && IsMember(second) && Rotation.Swap(first, second)) Revision++; }
        public void SwapRotationPlayers(string first, string second) => SwapRotationMembers(first, second);
        public void RotationConnectionEnded(string session) { if (Rotation == null || session != Rotation.session) return; RotationLocallyStopped = true; Revision++; }

        // The leader holds the rotation and writes it to the channel ("rotation"); each member writes its
        // choice token ("w:<account>"), and the round's host the room it opened ("room"), that the match
        // is on ("playing") and its result ("result"). The others follow the rotation they read.
        [Serializable] sealed class RotationResult { public string session; public int winner = -1; public string[] accounts; public int[] scores; }
        int publishedRotation = -1;
        bool? wantsWaiting;
        bool rotationMoving;
        string reportedRoom, reportedPlaying, reportedResult, enteredRound;
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static int SecondsUntil(long at) => at <= 0 ? 0 : (int)Math.Max(0, Math.Ceiling((at - Now) / 1000.0));

        void Publish(string key, string value)
        {
            string lobby = LobbyId;
            if (string.IsNullOrEmpty(lobby)) return;
            Write(Channel(lobby), key, value).ContinueWith(t => { if (t.IsFaulted) Debug.LogWarning("[Party] rotation not written: " + t.Exception.GetBaseException().GetType().Name); });
        }

        bool Choose(string id, string token) => Rotation.Seat(id) >= 0 ? Rotation.RevokeSelection(id, token) : Rotation.SetWaitingChoice(id, token);

        void ReadRotation(Dictionary<string, string> channel)
        {
            channel.TryGetValue("rotation", out string json);
            if (!IsLeader)
            {
                PartyRotation read = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<PartyRotation>(json);
                if (read != null && !read.Valid()) return;
                if (read == null ? Rotation != null : Rotation == null || read.revision != Rotation.revision || read.session != Rotation.session)
                {
                    if (read == null || Rotation == null || read.session != Rotation.session) RotationLocallyStopped = false;
                    Rotation = read; Revision++;
                }
                if (Rotation != null && wantsWaiting.HasValue) RotationWaitingPending = Rotation.Participating(Me) != wantsWaiting.Value;
                return;
            }
            if (Rotation == null) return;
            var ids = Members.Select(m => m.id).ToArray();
            Rotation.Reconcile(ids);
            foreach (string id in ids.Where(id => id != Me)) // the leader's own choice is applied as it is made
            {
                channel.TryGetValue("w:" + id, out string token);
                Choose(id, token ?? "");
            }
            RotationWaitingPending = false;
            string session = Rotation.session;
            if (Rotation.phase == PartyRotation.Starting && string.IsNullOrEmpty(Rotation.room) && channel.TryGetValue("room", out string room)
                && room != null && room.StartsWith(session + ":", StringComparison.Ordinal))
            { Rotation.room = room.Substring(session.Length + 1); Rotation.revision++; }
            if (Rotation.phase == PartyRotation.Starting && !string.IsNullOrEmpty(Rotation.room) && channel.TryGetValue("playing", out string playing) && playing == session)
                Rotation.MarkPlaying();
            if (Rotation.Running && channel.TryGetValue("result", out string reported) && JsonUtility.FromJson<RotationResult>(reported ?? "{}") is RotationResult result
                && result.session == session && result.accounts != null && result.scores != null && result.accounts.Length == result.scores.Length)
            {
                var scores = new Dictionary<string, int>();
                for (int i = 0; i < result.accounts.Length; i++) scores[result.accounts[i]] = result.scores[i];
                if (Rotation.FinishRound(scores, result.winner))
                { Rotation.advanceAt = Now + PartyRotation.StartCountdownSeconds * 1000L; Rotation.autoAdvance = true; }
            }
        }

        void TickRotation()
        {
            if (Rotation == null || !InParty) return;
            if (IsLeader)
            {
                if (Rotation.countdownAt > 0 && Now >= Rotation.countdownAt)
                {
                    var present = Members.Where(m => m.connected).Select(m => m.id).ToArray();
                    if (!Rotation.BeginRound(present)) { Rotation.countdownAt = 0; Rotation.revision++; }
                }
                else if (Rotation.advanceAt > 0 && Now >= Rotation.advanceAt && Rotation.phase == PartyRotation.Resolving)
                    Rotation.OpenNextRound(Members.Select(m => m.id));
                if (Rotation.revision != publishedRotation) { publishedRotation = Rotation.revision; Publish("rotation", JsonUtility.ToJson(Rotation)); Revision++; }
            }
            FollowRotation();
        }

        /// <summary>Takes this player to the round's room (the host opens it) and reports it, its match and its result.</summary>
        void FollowRotation()
        {
            if (rotationMoving || RotationLocallyStopped) return;
            OnlineRoom room = OnlineRoom.Instance;
            string session = Rotation.session;
            bool inRound = OnlineRoom.Active && room != null && room.RotationRoom && room.RotationSession == session;
            if (Rotation.Running && !inRound)
            {
                bool hosting = Rotation.host == Me;
                if (enteredRound == session || !hosting && string.IsNullOrEmpty(Rotation.room)) return; // one attempt per round
                Courtyard world = FindFirstObjectByType<Courtyard>();
                if (world == null) return;
                _ = EnterRound(world, session, hosting);
            }
            else if (Rotation.Running && Rotation.host == Me && room.IsHost)
            {
                if (!string.IsNullOrEmpty(room.Code) && reportedRoom != session) { reportedRoom = session; Publish("room", session + ":" + room.Code); }
                if (OnlineRoom.Playing && reportedPlaying != session) { reportedPlaying = session; Publish("playing", session); }
                var match = room.World != null ? room.World.Trials.Match : null;
                if (match != null && match.Finished && reportedPlaying == session && reportedResult != session
                    && (room.Phase == RoomPhase.Playing || room.Phase == RoomPhase.Concluded))
                {
                    reportedResult = session;
                    int[] score = room.World.Trials.DuelScore;
                    Publish("result", JsonUtility.ToJson(new RotationResult
                    {
                        session = session, winner = match.Winner, accounts = Rotation.playing.ToArray(),
                        scores = Rotation.playing.Select(id => score[Rotation.CourtSeat(id) & 1]).ToArray()
                    }));
                }
            }
        }

        async Task EnterRound(Courtyard world, string session, bool hosting)
        {
            rotationMoving = true;
            try
            {
                if (OnlineRoom.Active) await OnlineRoom.Instance.Leave("");
                OnlineRoom room = OnlineRoom.Get();
                float deadline = Time.unscaledTime + 30f;
                while (room.Phase != RoomPhase.Idle && Time.unscaledTime < deadline) await Task.Yield();
                PartyRotation rotation = Rotation;
                if (rotation == null || rotation.session != session || !rotation.Running || room.Phase != RoomPhase.Idle) return;
                enteredRound = session;
                if (hosting) room.HostRotation(world, rotation);
                else room.StartRotationRound(world, rotation, rotation.Seat(Me) < 0);
                while (!OnlineRoom.Active && string.IsNullOrEmpty(room.Error) && Time.unscaledTime < deadline) await Task.Yield();
                if (!OnlineRoom.Active) Debug.LogWarning("Could not join rotation round " + session + ": " + room.Error);
            }
            finally { rotationMoving = false; }
        }

        async Task LeaveRound(OnlineRoom room)
        {
            rotationMoving = true;
            try { await room.Leave(""); }
            finally { rotationMoving = false; }
        }

        public IEnumerator RotationMatchEnded()
        {
            RotationWatchingAfterRound = RotationActive;
            yield return null;
            RotationWatchingAfterRound = false;
        }
    }
}
