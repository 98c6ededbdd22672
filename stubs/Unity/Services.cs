// Stand-in for Unity Gaming Services as the game calls them: Unity.Services.Core (UnityServices), Unity.Services.
// Authentication (anonymous sign-in per device and profile), Unity.Services.Multiplayer (sessions, their properties, and the
// network a session starts through an INetworkHandler: Relay or direct), Unity.Services.Lobbies (reading a session's
// lobby) and Unity.Services.Qos (latency to the relay regions). Written from the game's calls.
// These are server services; here they are a folder shared by the game processes of this machine: the setting
// TORRINEX_SERVICES_DIR (default: "torrinex-services" under the system temp folder). A session is a JSON file there
// (id, join code, host, properties, players, network); creating writes it, joining by code or id adds the player,
// querying lists the public ones, deleting removes it; a session whose host stops refreshing it for 30 s is gone.
// Members watch their session's file once a second (deleted, removed, host changed, network changed).
// The Relay stand-in is the host: a session on the Relay network gets an allocation on this machine (its address on
// the loopback range: 127.0.0.2, or TORRINEX_RELAY_ADDRESS if set, and a free port), with a random allocation id, connection data and
// HMAC key, secure; the host's transport serves that endpoint, admits only clients of the allocation and encrypts
// what they exchange (see Transport.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized,
    }

    public class InitializationOptions
    {
        internal string profile;

        /// Selects the Authentication profile: players signed in under different profiles are different players.
        public InitializationOptions SetProfile(string profile)
        {
            if (string.IsNullOrEmpty(profile) || profile.Length > 30 || !profile.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
                throw new ArgumentException("Profile must be 1 to 30 characters of letters, digits, '-' or '_'.", nameof(profile));
            this.profile = profile;
            return this;
        }
    }

    public static class UnityServices
    {
        static Task initializing;

        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync() => InitializeAsync(new InitializationOptions());

        public static Task InitializeAsync(InitializationOptions options)
        {
            if (initializing != null) return initializing;
            State = ServicesInitializationState.Initializing;
            return initializing = Initialize(options ?? new InitializationOptions());
        }

        static async Task Initialize(InitializationOptions options)
        {
            try
            {
                await Task.Yield();
                Directory.CreateDirectory(ServicesFolder.Root);
                AuthenticationService.Instance.Profile = options.profile ?? "";
                State = ServicesInitializationState.Initialized;
            }
            catch
            {
                State = ServicesInitializationState.Uninitialized;
                initializing = null;
                throw;
            }
        }
    }

    /// The folder the stand-in services keep their state in, shared by the processes of this machine.
    internal static class ServicesFolder
    {
        internal static string Root
        {
            get
            {
                var set = Environment.GetEnvironmentVariable("TORRINEX_SERVICES_DIR");
                return string.IsNullOrWhiteSpace(set) ? Path.Combine(Path.GetTempPath(), "torrinex-services") : set;
            }
        }

        static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        internal static T Read<T>(string path) where T : class
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) : null; }
            catch (FileNotFoundException) { return null; }
            catch (JsonException) { return null; }
        }

        /// Replaces the file at once, so that readers see the old content or the new one.
        internal static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, json));
            File.Move(temp, path, true);
        }

        /// Runs a read-modify-write of the folder while holding its lock, which other processes respect.
        internal static T Locked<T>(Func<T> body)
        {
            Directory.CreateDirectory(Root);
            var path = Path.Combine(Root, ".lock");
            var until = DateTime.UtcNow.AddSeconds(10);
            FileStream held = null;
            while (held == null)
            {
                try { held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(5); }
            }
            using (held) return body();
        }

        internal static string RandomText(int length, string alphabet)
        {
            var chars = new char[length];
            for (int i = 0; i < length; i++) chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(chars);
        }
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationException : Exception
    {
        public int ErrorCode { get; }

        public AuthenticationException(int errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    /// Anonymous sign-in: each profile of this machine keeps one player id in the services folder, as a device keeps
    /// its anonymous session per profile.
    public sealed class AuthenticationService
    {
        const int InvalidUserState = 10002, ServiceUnavailable = 10003;
        const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public string Profile { get; internal set; } = "";
        public string PlayerId { get; private set; }
        public bool IsSignedIn => PlayerId != null;
        public bool IsAuthorized => IsSignedIn;

        public async Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                throw new InvalidOperationException("Unity Services must be initialized before signing in.");
            if (IsSignedIn) throw new AuthenticationException(InvalidUserState, "The player is already signed in.");
            await Task.Yield();
            // As the SDK, the anonymous player's session is cached on the device (PlayerPrefs, one per profile):
            // two game processes with their own data folders are two players.
            var key = "unity.services.authentication." + (Profile.Length > 0 ? Profile : "default") + ".playerId";
            try
            {
                Directory.CreateDirectory(ServicesFolder.Root);
                var cached = UnityEngine.PlayerPrefs.GetString(key, "");
                if (cached.Length == 0)
                {
                    cached = ServicesFolder.RandomText(28, IdAlphabet);
                    UnityEngine.PlayerPrefs.SetString(key, cached);
                    UnityEngine.PlayerPrefs.Save();
                }
                PlayerId = cached;
            }
            catch (IOException e)
            {
                throw new AuthenticationException(ServiceUnavailable, "The authentication service could not be reached: " + e.Message, e);
            }
        }
    }
}

namespace Unity.Services.Multiplayer
{
    public enum SessionError
    {
        Unknown,
        NotAuthorized,
        SessionNotFound,
        SessionFull,
        SessionLocked,
        InvalidPassword,
        TooManyRequests,
        RateLimitExceeded,
        NetworkStartFailed,
    }

    public class SessionException : Exception
    {
        public SessionError Error { get; }

        public SessionException(string message, SessionError error) : base(message)
        {
            Error = error;
        }

        internal SessionException(string message, SessionError error, Exception inner) : base(message, inner)
        {
            Error = error;
        }
    }

    /// Thrown when a session that was left or deleted is used.
    public class ObjectDisabledException : Exception
    {
        public ObjectDisabledException(string message) : base(message) { }
    }

    public enum VisibilityPropertyOptions
    {
        Public,
        Member,
    }

    public enum PropertyIndex
    {
        None,
        String1,
        String2,
    }

    public class SessionProperty
    {
        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }
        public PropertyIndex Index { get; }

        public SessionProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Public, PropertyIndex index = PropertyIndex.None)
        {
            Value = value;
            Visibility = visibility;
            Index = index;
        }
    }

    public class PlayerProperty
    {
        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }

        public PlayerProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Member)
        {
            Value = value;
            Visibility = visibility;
        }
    }

    public enum NetworkType
    {
        Relay,
        Direct,
    }

    public enum NetworkRole
    {
        Client,
        Server,
        Host,
    }

    public enum NetworkState
    {
        Stopped,
        Connected,
        Reconnecting,
    }

    /// What a session's network handler is asked to start.
    public class NetworkConfiguration
    {
        public NetworkType Type { get; }
        public NetworkRole Role { get; }
        public RelayServerData RelayServerData { get; }
        internal readonly string listenAddress, publishAddress;
        internal readonly ushort port;

        internal NetworkConfiguration(NetworkType type, NetworkRole role, RelayServerData relay, string listenAddress, string publishAddress, ushort port)
        {
            Type = type;
            Role = role;
            RelayServerData = relay;
            this.listenAddress = listenAddress;
            this.publishAddress = publishAddress;
            this.port = port;
        }
    }

    /// Starts and stops the game's networking for a session.
    public interface INetworkHandler
    {
        Task StartAsync(NetworkConfiguration configuration);
        Task StopAsync();
    }

    public readonly struct ListenIPAddress
    {
        internal readonly string value;
        public ListenIPAddress(string address) { value = address; }
    }

    public readonly struct PublishIPAddress
    {
        internal readonly string value;
        public PublishIPAddress(string address) { value = address; }
    }

    public class DirectNetworkOptions
    {
        internal readonly string listen, publish;
        internal readonly ushort port;

        public DirectNetworkOptions(ListenIPAddress listenIp, PublishIPAddress publishIp, ushort port)
        {
            listen = listenIp.value;
            publish = publishIp.value;
            this.port = port;
        }
    }

    public abstract class BaseSessionOptions
    {
        public string Type { get; set; }
        internal INetworkHandler handler;
    }

    public class SessionOptions : BaseSessionOptions
    {
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsLocked { get; set; }
        /// Left out of queries, like a private session.
        public bool IsHidden { get; set; }
        public string Password { get; set; }
        public Dictionary<string, SessionProperty> SessionProperties { get; set; }
        public Dictionary<string, PlayerProperty> PlayerProperties { get; set; }
        internal string network, region, listen, publish;
        internal int port;
    }

    public class JoinSessionOptions : BaseSessionOptions
    {
        public string Password { get; set; }
        public Dictionary<string, PlayerProperty> PlayerProperties { get; set; }
    }

    public class ReconnectSessionOptions : BaseSessionOptions { }

    public static class SessionOptionsExtensions
    {
        public static SessionOptions WithRelayNetwork(this SessionOptions options, string region = null)
        {
            options.network = SessionRecord.Relay;
            options.region = region;
            return options;
        }

        public static SessionOptions WithDirectNetwork(this SessionOptions options, string listenIp = "127.0.0.1", string publishIp = "127.0.0.1", int port = 0)
        {
            options.network = SessionRecord.Direct;
            options.listen = listenIp;
            options.publish = publishIp;
            options.port = port;
            return options;
        }

        public static T WithNetworkHandler<T>(this T options, INetworkHandler handler) where T : BaseSessionOptions
        {
            options.handler = handler;
            return options;
        }
    }

    public enum FilterField
    {
        Name,
        IsLocked,
        StringIndex1,
        StringIndex2,
    }

    public enum FilterOperation
    {
        Equal,
        Contains,
    }

    public class FilterOption
    {
        public FilterField Field { get; }
        public string Value { get; }
        public FilterOperation Operation { get; }

        public FilterOption(FilterField field, string value, FilterOperation operation)
        {
            Field = field;
            Value = value;
            Operation = operation;
        }
    }

    public enum SortOrder
    {
        Ascending,
        Descending,
    }

    public enum SortField
    {
        CreationTime,
    }

    public class SortOption
    {
        public SortOrder Order { get; }
        public SortField Field { get; }

        public SortOption(SortOrder order, SortField field)
        {
            Order = order;
            Field = field;
        }
    }

    public class QuerySessionsOptions
    {
        public int Count { get; set; } = 10;
        public List<FilterOption> FilterOptions { get; set; } = new List<FilterOption>();
        public List<SortOption> SortOptions { get; set; } = new List<SortOption>();
    }

    public class QuerySessionsResults
    {
        public IList<ISessionInfo> Sessions { get; internal set; }
    }

    /// A session as a query lists it: public properties only.
    public interface ISessionInfo
    {
        string Id { get; }
        string HostId { get; }
        DateTime Created { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool IsLocked { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
    }

    public interface IReadOnlyPlayer
    {
        string Id { get; }
    }

    public interface ISessionNetwork
    {
        event Action<SessionError> StartFailed;
        event Action<NetworkState> StateChanged;
    }

    public interface IHostSessionNetwork : ISessionNetwork
    {
        Task StopNetworkAsync();
        Task StartDirectNetworkAsync(DirectNetworkOptions options);
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        /// This process's name for the session (the key of MultiplayerService.Sessions).
        string Type { get; }
        bool IsHost { get; }
        int PlayerCount { get; }
        IReadOnlyList<IReadOnlyPlayer> Players { get; }
        ISessionNetwork Network { get; }
        event Action Deleted;
        event Action RemovedFromSession;
        event Action<string> SessionHostChanged;
        Task LeaveAsync();
        IHostSession AsHost();
        /// The host hides the session from queries (true) or lists it again (false).
        Task SetVisibilityAsync(bool isPrivate);
    }

    public interface IHostSession : ISession
    {
        bool IsPrivate { get; set; }
        new IHostSessionNetwork Network { get; }
        void SetProperty(string key, SessionProperty property);
        Task SavePropertiesAsync();
        Task DeleteAsync();
    }

    // ---- the session file ----

    internal sealed class PropertyRecord
    {
        public string value;
        public VisibilityPropertyOptions visibility;
        public PropertyIndex index;
    }

    internal sealed class PlayerRecord
    {
        public string id;
        public long joined;
        public Dictionary<string, PropertyRecord> properties = new Dictionary<string, PropertyRecord>();
    }

    internal sealed class NetworkRecord
    {
        public string type;
        public int version;
        public string region;
        // Relay: the allocation this machine serves; direct: the host's published and listen addresses.
        public string address, listen;
        public int port;
        public string hostConnectionData, key;
    }

    internal sealed class SessionRecord
    {
        internal const string Relay = "relay", Direct = "direct";
        const long ExpiryMs = 30000;
        const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public string id, code, name, hostId, password;
        public long created, heartbeat;
        public int maxPlayers;
        public bool isPrivate, isLocked, isHidden;
        public Dictionary<string, PropertyRecord> properties = new Dictionary<string, PropertyRecord>();
        public List<PlayerRecord> players = new List<PlayerRecord>();
        public NetworkRecord network;

        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        internal static string Folder => Path.Combine(ServicesFolder.Root, "sessions");
        static string PathOf(string id) => Path.Combine(Folder, id + ".json");

        internal bool Expired => Now - heartbeat > ExpiryMs;
        internal bool Member(string player) => players.Exists(p => p.id == player);

        internal static SessionRecord Load(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var record = ServicesFolder.Read<SessionRecord>(PathOf(id));
            return record == null || record.Expired ? null : record;
        }

        internal static IEnumerable<SessionRecord> All()
        {
            if (!Directory.Exists(Folder)) yield break;
            foreach (var path in Directory.GetFiles(Folder, "*.json"))
            {
                var record = ServicesFolder.Read<SessionRecord>(path);
                if (record == null) continue;
                if (record.Expired) { try { File.Delete(path); } catch (IOException) { } continue; }
                yield return record;
            }
        }

        internal static SessionRecord FindByCode(string code) =>
            string.IsNullOrEmpty(code) ? null : All().FirstOrDefault(r => string.Equals(r.code, code.Trim(), StringComparison.OrdinalIgnoreCase));

        internal void Save() => ServicesFolder.Write(PathOf(id), this);
        internal void Delete() { try { File.Delete(PathOf(id)); } catch (IOException) { } }

        internal static string NewCode()
        {
            var taken = new HashSet<string>(All().Select(r => r.code));
            string code;
            do code = ServicesFolder.RandomText(6, CodeAlphabet); while (taken.Contains(code));
            return code;
        }

        /// Changes the stored session under the folder lock; false when it is gone.
        internal static SessionRecord Update(string id, Func<SessionRecord, bool> change) => ServicesFolder.Locked(() =>
        {
            var record = Load(id);
            if (record == null) return null;
            if (change(record)) record.Save();
            else record.Delete();
            return record;
        });

        internal static Dictionary<string, PropertyRecord> Properties(Dictionary<string, SessionProperty> from) =>
            from == null ? new Dictionary<string, PropertyRecord>() : from.Where(p => p.Value != null).ToDictionary(p => p.Key, p => new PropertyRecord { value = p.Value.Value, visibility = p.Value.Visibility, index = p.Value.Index });

        internal static Dictionary<string, PropertyRecord> Properties(Dictionary<string, PlayerProperty> from) =>
            from == null ? new Dictionary<string, PropertyRecord>() : from.Where(p => p.Value != null).ToDictionary(p => p.Key, p => new PropertyRecord { value = p.Value.Value, visibility = p.Value.Visibility });

        internal IReadOnlyDictionary<string, SessionProperty> Public() =>
            properties.Where(p => p.Value.visibility == VisibilityPropertyOptions.Public)
                .ToDictionary(p => p.Key, p => new SessionProperty(p.Value.value, p.Value.visibility, p.Value.index));
    }

    /// The relay stand-in: allocations on this machine, served by the host's transport.
    internal static class RelayAllocations
    {
        internal static IPAddress Address()
        {
            var set = Environment.GetEnvironmentVariable("TORRINEX_RELAY_ADDRESS");
            if (!string.IsNullOrWhiteSpace(set)) return IPAddress.Parse(set.Trim());
            // The stand-in relay is this machine: an address of the loopback range that is not the loopback endpoint.
            IPAddress found = IPAddress.Parse("127.0.0.2");
            return found ?? throw new SessionException("No relay is reachable: this machine has no network address (set TORRINEX_RELAY_ADDRESS).", SessionError.NetworkStartFailed);
        }

        internal static NetworkRecord Allocate(string region)
        {
            var ip = Address();
            var probe = new TcpListener(ip, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new NetworkRecord
            {
                type = SessionRecord.Relay, region = region, address = ip.ToString(), port = port,
                hostConnectionData = Convert.ToBase64String(RandomNumberGenerator.GetBytes(255)),
                key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)),
            };
        }

        /// The host's relay data holds the allocation's own connection data; a client gets an allocation of its own
        /// that names the host's.
        internal static RelayServerData Join(NetworkRecord network, bool host)
        {
            var hostData = Convert.FromBase64String(network.hostConnectionData);
            var endpoint = NetworkEndpoint.From(IPAddress.Parse(network.address), (ushort)network.port);
            return new RelayServerData(endpoint, RelayAllocationId.From(RandomNumberGenerator.GetBytes(16)),
                RelayConnectionData.From(host ? hostData : RandomNumberGenerator.GetBytes(255)), RelayConnectionData.From(hostData),
                RelayHMACKey.From(Convert.FromBase64String(network.key)), true, false);
        }
    }

    /// Starts the NetworkManager singleton for a session that was given no handler of its own.
    internal sealed class ManagerNetworkHandler : INetworkHandler
    {
        NetworkManager manager;

        public async Task StartAsync(NetworkConfiguration configuration)
        {
            manager = NetworkManager.Singleton;
            var transport = manager != null ? manager.NetworkConfig?.NetworkTransport as UnityTransport : null;
            if (transport == null) throw new InvalidOperationException("There is no NetworkManager with a UnityTransport to start the session's network.");
            if (configuration.Type == NetworkType.Relay) transport.SetRelayServerData(configuration.RelayServerData);
            else transport.SetConnectionData(configuration.publishAddress, configuration.port, configuration.listenAddress);
            bool started = configuration.Role == NetworkRole.Client ? manager.StartClient()
                : configuration.Role == NetworkRole.Server ? manager.StartServer() : manager.StartHost();
            if (!started) throw new InvalidOperationException("The NetworkManager did not start.");
            var deadline = Time.realtimeSinceStartupAsDouble + 20;
            while (configuration.Role == NetworkRole.Server ? !manager.IsListening : !manager.IsConnectedClient)
            {
                if (!manager.IsListening) throw new InvalidOperationException("The NetworkManager stopped while connecting.");
                if (Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException("The NetworkManager did not connect.");
                await Task.Delay(20);
            }
        }

        public async Task StopAsync()
        {
            if (manager == null || !manager.IsListening) return;
            manager.Shutdown();
            var deadline = Time.realtimeSinceStartupAsDouble + 2;
            while (manager.IsListening && Time.realtimeSinceStartupAsDouble < deadline) await Task.Delay(20);
        }
    }

    internal sealed class SessionInfo : ISessionInfo
    {
        readonly SessionRecord record;
        internal SessionInfo(SessionRecord record) { this.record = record; }
        public string Id => record.id;
        public string HostId => record.hostId;
        public DateTime Created => DateTimeOffset.FromUnixTimeMilliseconds(record.created).UtcDateTime;
        public int MaxPlayers => record.maxPlayers;
        public int AvailableSlots => Math.Max(0, record.maxPlayers - record.players.Count);
        public bool IsLocked => record.isLocked;
        public IReadOnlyDictionary<string, SessionProperty> Properties => record.Public();
    }

    internal sealed class ReadOnlyPlayer : IReadOnlyPlayer
    {
        readonly PlayerRecord record;
        internal ReadOnlyPlayer(PlayerRecord record) { this.record = record; }
        public string Id => record.id;
    }

    /// One process's membership of a session: a view of the session file, kept fresh, and its network.
    internal sealed class Session : IHostSession, IHostSessionNetwork
    {
        const double WatchSeconds = 1, HeartbeatSeconds = 10;

        readonly string type, player;
        readonly INetworkHandler handler;
        SessionRecord record;
        int networkVersion = -1;
        bool disabled, networkRunning;
        Task networkChange = Task.CompletedTask;
        readonly Dictionary<string, SessionProperty> staged = new Dictionary<string, SessionProperty>();
        bool? stagedPrivate;
        double lastHeartbeat;

        internal Session(string type, string player, SessionRecord record, INetworkHandler handler)
        {
            this.type = type;
            this.player = player;
            this.record = record;
            this.handler = handler ?? new ManagerNetworkHandler();
            lastHeartbeat = Time.realtimeSinceStartupAsDouble;
        }

        SessionRecord Live => disabled ? throw new ObjectDisabledException("The session " + record.id + " was left or deleted.") : record;

        public string Id => record.id;
        public string Code => record.code;
        public string Type => type;
        public bool IsHost => record.hostId == player;
        public int PlayerCount => record.players.Count;
        public IReadOnlyList<IReadOnlyPlayer> Players => record.players.Select(p => (IReadOnlyPlayer)new ReadOnlyPlayer(p)).ToList();
        NetworkState State { get; set; } = NetworkState.Stopped;

        public bool IsPrivate
        {
            get => stagedPrivate ?? record.isPrivate;
            set { RequireHost(); stagedPrivate = value; }
        }

        public ISessionNetwork Network => this;
        IHostSessionNetwork IHostSession.Network => this;

        public event Action Deleted;
        public event Action RemovedFromSession;
        public event Action<string> SessionHostChanged;
        public event Action<SessionError> StartFailed;
        public event Action<NetworkState> StateChanged;

        void RequireHost()
        {
            _ = Live;
            if (!IsHost) throw new InvalidOperationException("Only the host of session " + record.id + " can change it.");
        }

        public IHostSession AsHost()
        {
            RequireHost();
            return this;
        }

        public void SetProperty(string key, SessionProperty property)
        {
            RequireHost();
            staged[key] = property;
        }

        public async Task SavePropertiesAsync()
        {
            RequireHost();
            await Task.Yield();
            var changes = new Dictionary<string, SessionProperty>(staged);
            bool? isPrivate = stagedPrivate;
            staged.Clear(); stagedPrivate = null;
            Apply(SessionRecord.Update(record.id, r =>
            {
                foreach (var c in changes)
                {
                    if (c.Value == null) r.properties.Remove(c.Key);
                    else r.properties[c.Key] = new PropertyRecord { value = c.Value.Value, visibility = c.Value.Visibility, index = c.Value.Index };
                }
                if (isPrivate.HasValue) r.isPrivate = isPrivate.Value;
                return true;
            }));
        }

        public async Task SetVisibilityAsync(bool isPrivate)
        {
            RequireHost();
            await Task.Yield();
            Apply(SessionRecord.Update(record.id, r => { r.isPrivate = isPrivate; return true; }));
        }

        void Apply(SessionRecord updated)
        {
            if (updated == null) { Disable(); throw new SessionException("The session " + record.id + " no longer exists.", SessionError.SessionNotFound); }
            record = updated;
        }

        public async Task LeaveAsync()
        {
            _ = Live;
            Disable();
            await StopNetwork();
            SessionRecord.Update(record.id, r =>
            {
                r.players.RemoveAll(p => p.id == player);
                if (r.hostId == player && r.players.Count > 0) { r.hostId = r.players.OrderBy(p => p.joined).First().id; r.heartbeat = SessionRecord.Now; }
                return r.players.Count > 0;
            });
        }

        public async Task DeleteAsync()
        {
            RequireHost();
            Disable();
            await StopNetwork();
            ServicesFolder.Locked(() => { record.Delete(); return 0; });
        }

        void Disable()
        {
            if (disabled) return;
            disabled = true;
            MultiplayerService.Instance.Forget(this);
        }

        // ---- network ----

        NetworkConfiguration Configuration(NetworkRecord network, NetworkRole role) =>
            network.type == SessionRecord.Relay
                ? new NetworkConfiguration(NetworkType.Relay, role, RelayAllocations.Join(network, role != NetworkRole.Client), null, null, (ushort)network.port)
                : new NetworkConfiguration(NetworkType.Direct, role, default, network.listen, network.address, (ushort)network.port);

        /// Starts the network the session file names, in this player's role.
        internal async Task StartNetwork()
        {
            var network = record.network;
            networkVersion = network?.version ?? 0;
            if (network == null) return;
            try
            {
                await handler.StartAsync(Configuration(network, IsHost ? NetworkRole.Host : NetworkRole.Client));
            }
            catch (Exception e)
            {
                SetState(NetworkState.Stopped);
                StartFailed?.Invoke(SessionError.NetworkStartFailed);
                throw new SessionException("The session's network did not start: " + e.Message, SessionError.NetworkStartFailed, e);
            }
            networkRunning = true;
            SetState(NetworkState.Connected);
        }

        async Task StopNetwork()
        {
            if (!networkRunning) return;
            networkRunning = false;
            try { await handler.StopAsync(); }
            finally { SetState(NetworkState.Stopped); }
        }

        void SetState(NetworkState state)
        {
            if (State == state) return;
            State = state;
            StateChanged?.Invoke(state);
        }

        public async Task StopNetworkAsync()
        {
            RequireHost();
            await StopNetwork();
            Apply(SessionRecord.Update(record.id, r => { r.network = null; return true; }));
            networkVersion = record.network?.version ?? networkVersion;
        }

        public async Task StartDirectNetworkAsync(DirectNetworkOptions options)
        {
            RequireHost();
            await StopNetwork();
            var version = Math.Max(networkVersion, record.network?.version ?? 0) + 1;
            Apply(SessionRecord.Update(record.id, r =>
            {
                r.network = new NetworkRecord { type = SessionRecord.Direct, version = version, address = options.publish, listen = options.listen, port = options.port };
                return true;
            }));
            await StartNetwork();
        }

        // ---- watching the session file ----

        internal async void Watch()
        {
            while (!disabled)
            {
                await Task.Delay(TimeSpan.FromSeconds(WatchSeconds));
                if (disabled) return;
                try { Refresh(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Refresh()
        {
            bool host = IsHost;
            SessionRecord fresh;
            if (host && Time.realtimeSinceStartupAsDouble - lastHeartbeat >= HeartbeatSeconds)
            {
                lastHeartbeat = Time.realtimeSinceStartupAsDouble;
                fresh = SessionRecord.Update(record.id, r => { if (r.hostId == player) r.heartbeat = SessionRecord.Now; return true; });
            }
            else fresh = SessionRecord.Load(record.id);
            if (fresh == null)
            {
                Disable();
                _ = StopNetwork();
                Deleted?.Invoke();
                return;
            }
            if (!fresh.Member(player))
            {
                record = fresh;
                Disable();
                _ = StopNetwork();
                RemovedFromSession?.Invoke();
                return;
            }
            string oldHost = record.hostId;
            record = fresh;
            if (fresh.hostId != oldHost) SessionHostChanged?.Invoke(fresh.hostId);
            if (!IsHost && (fresh.network?.version ?? 0) != networkVersion && networkChange.IsCompleted)
                networkChange = Rejoin();
        }

        // The host moved the session to another network: the member follows it.
        async Task Rejoin()
        {
            await StopNetwork();
            if (disabled) return;
            try { await StartNetwork(); }
            catch (SessionException) { }
        }
    }

    public sealed class MultiplayerService
    {
        const string DefaultType = "default";

        public static MultiplayerService Instance { get; } = new MultiplayerService();

        readonly Dictionary<string, ISession> sessions = new Dictionary<string, ISession>();

        /// This process's sessions, by type.
        public IReadOnlyDictionary<string, ISession> Sessions => sessions;

        static string Player()
        {
            var auth = AuthenticationService.Instance;
            if (UnityServices.State != ServicesInitializationState.Initialized || !auth.IsSignedIn)
                throw new SessionException("The player is not signed in to Unity Services.", SessionError.NotAuthorized);
            return auth.PlayerId;
        }

        string Claim(string type)
        {
            type = string.IsNullOrEmpty(type) ? DefaultType : type;
            if (sessions.ContainsKey(type)) throw new SessionException("A session of type '" + type + "' is already open.", SessionError.Unknown);
            return type;
        }

        internal void Forget(ISession session)
        {
            if (sessions.TryGetValue(session.Type, out var held) && held == session) sessions.Remove(session.Type);
        }

        async Task<Session> Open(string type, string player, SessionRecord record, INetworkHandler handler, bool left)
        {
            var session = new Session(type, player, record, handler);
            sessions[type] = session;
            try { await session.StartNetwork(); }
            catch
            {
                Forget(session);
                if (left) await session.LeaveAsync();
                throw;
            }
            session.Watch();
            return session;
        }

        public async Task<IHostSession> CreateSessionAsync(SessionOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            string player = Player();
            string type = Claim(options.Type);
            await Task.Yield();
            if (options.MaxPlayers < 1) throw new ArgumentException("A session needs at least one player.", nameof(options));
            var network = options.network == SessionRecord.Relay ? RelayAllocations.Allocate(options.region)
                : options.network == SessionRecord.Direct ? new NetworkRecord { type = SessionRecord.Direct, address = options.publish, listen = options.listen, port = options.port }
                : null;
            if (network != null) network.version = 1;
            long now = SessionRecord.Now;
            var record = ServicesFolder.Locked(() =>
            {
                var r = new SessionRecord
                {
                    id = Guid.NewGuid().ToString("N"), code = SessionRecord.NewCode(), name = options.Name ?? "", hostId = player,
                    password = string.IsNullOrEmpty(options.Password) ? null : options.Password,
                    created = now, heartbeat = now, maxPlayers = options.MaxPlayers,
                    isPrivate = options.IsPrivate, isLocked = options.IsLocked, isHidden = options.IsHidden,
                    properties = SessionRecord.Properties(options.SessionProperties),
                    players = new List<PlayerRecord> { new PlayerRecord { id = player, joined = now, properties = SessionRecord.Properties(options.PlayerProperties) } },
                    network = network,
                };
                r.Save();
                return r;
            });
            return await Open(type, player, record, options.handler, true);
        }

        public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null) =>
            Join(() => SessionRecord.FindByCode(sessionCode), options ?? new JoinSessionOptions());

        public Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions options = null) =>
            Join(() => SessionRecord.Load(sessionId), options ?? new JoinSessionOptions());

        async Task<ISession> Join(Func<SessionRecord> find, JoinSessionOptions options)
        {
            string player = Player();
            string type = Claim(options.Type);
            await Task.Yield();
            var record = ServicesFolder.Locked(() =>
            {
                var r = find() ?? throw new SessionException("The session was not found.", SessionError.SessionNotFound);
                var member = r.players.Find(p => p.id == player);
                if (member == null)
                {
                    // A locked session takes no one, except by its password when it has one.
                    if (r.password != null && r.password != options.Password)
                        throw new SessionException("The session's password does not match.", SessionError.InvalidPassword);
                    if (r.isLocked && r.password == null) throw new SessionException("The session is locked.", SessionError.SessionLocked);
                    if (r.players.Count >= r.maxPlayers) throw new SessionException("The session is full.", SessionError.SessionFull);
                    r.players.Add(new PlayerRecord { id = player, joined = SessionRecord.Now, properties = SessionRecord.Properties(options.PlayerProperties) });
                }
                else if (options.PlayerProperties != null) member.properties = SessionRecord.Properties(options.PlayerProperties);
                r.Save();
                return r;
            });
            return await Open(type, player, record, options.handler, true);
        }

        /// Takes up again a session this player is still a member of.
        public async Task<ISession> ReconnectToSessionAsync(string sessionId, ReconnectSessionOptions options = null)
        {
            options ??= new ReconnectSessionOptions();
            string player = Player();
            string type = Claim(options.Type);
            await Task.Yield();
            var record = SessionRecord.Load(sessionId);
            if (record == null || !record.Member(player)) throw new SessionException("The player is not in session " + sessionId + ".", SessionError.SessionNotFound);
            return await Open(type, player, record, options.handler, false);
        }

        public async Task<List<string>> GetJoinedSessionIdsAsync()
        {
            string player = Player();
            await Task.Yield();
            return SessionRecord.All().Where(r => r.Member(player)).Select(r => r.id).ToList();
        }

        public async Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions options)
        {
            Player();
            options ??= new QuerySessionsOptions();
            await Task.Yield();
            IEnumerable<SessionRecord> found = SessionRecord.All().Where(r => !r.isPrivate && !r.isHidden);
            foreach (var filter in options.FilterOptions ?? new List<FilterOption>())
                found = found.Where(r => Matches(r, filter)).ToList();
            var sort = options.SortOptions?.FirstOrDefault();
            found = sort != null && sort.Order == SortOrder.Descending
                ? found.OrderByDescending(r => r.created).ThenByDescending(r => r.id, StringComparer.Ordinal)
                : found.OrderBy(r => r.created).ThenBy(r => r.id, StringComparer.Ordinal);
            return new QuerySessionsResults { Sessions = found.Take(Math.Max(0, options.Count)).Select(r => (ISessionInfo)new SessionInfo(r)).ToList() };
        }

        static bool Matches(SessionRecord r, FilterOption filter)
        {
            string value = filter.Field switch
            {
                FilterField.Name => r.name,
                FilterField.IsLocked => r.isLocked ? "true" : "false",
                FilterField.StringIndex1 => r.properties.Values.FirstOrDefault(p => p.index == PropertyIndex.String1)?.value,
                FilterField.StringIndex2 => r.properties.Values.FirstOrDefault(p => p.index == PropertyIndex.String2)?.value,
                _ => null,
            };
            if (value == null) return false;
            return filter.Operation == FilterOperation.Contains
                ? value.Contains(filter.Value ?? "", StringComparison.OrdinalIgnoreCase)
                : string.Equals(value, filter.Value, filter.Field == FilterField.IsLocked ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }
}

namespace Unity.Services.Lobbies.Models
{
    public class Player
    {
        public string Id { get; }
        public Player(string id) { Id = id; }
    }

    public class Lobby
    {
        public string Id { get; }
        public string LobbyCode { get; }
        public string HostId { get; }
        public List<Player> Players { get; }

        internal Lobby(string id, string code, string hostId, List<Player> players)
        {
            Id = id;
            LobbyCode = code;
            HostId = hostId;
            Players = players;
        }
    }
}

namespace Unity.Services.Lobbies
{
    using Unity.Services.Lobbies.Models;
    using Unity.Services.Multiplayer;

    public enum LobbyExceptionReason
    {
        Unknown,
        LobbyNotFound,
        Forbidden,
        RateLimited,
    }

    public class LobbyServiceException : Exception
    {
        public LobbyExceptionReason Reason { get; }

        public LobbyServiceException(LobbyExceptionReason reason, string message) : base(message)
        {
            Reason = reason;
        }
    }

    /// The lobby behind a session: the same session file, seen as the Lobby service shows it.
    public sealed class LobbyService
    {
        public static LobbyService Instance { get; } = new LobbyService();

        public async Task<Lobby> GetLobbyAsync(string lobbyId)
        {
            var auth = AuthenticationService.Instance;
            if (!auth.IsSignedIn) throw new LobbyServiceException(LobbyExceptionReason.Forbidden, "The player is not signed in.");
            await Task.Yield();
            var record = SessionRecord.Load(lobbyId) ?? throw new LobbyServiceException(LobbyExceptionReason.LobbyNotFound, "Lobby " + lobbyId + " was not found.");
            bool member = record.Member(auth.PlayerId);
            if (!member && (record.isPrivate || record.isHidden))
                throw new LobbyServiceException(LobbyExceptionReason.Forbidden, "Lobby " + lobbyId + " is private.");
            return new Lobby(record.id, member ? record.code : null, record.hostId, record.players.Select(p => new Player(p.id)).ToList());
        }
    }
}

namespace Unity.Services.Qos.Models
{
    public class QosResult
    {
        public string Region { get; }
        public int AverageLatencyMs { get; }
        /// The share of probes lost, from 0 to 1.
        public float PacketLossPercent { get; }

        internal QosResult(string region, int latency, float loss)
        {
            Region = region;
            AverageLatencyMs = latency;
            PacketLossPercent = loss;
        }
    }
}

namespace Unity.Services.Qos
{
    using Unity.Services.Qos.Models;

    /// Measures the way to the relay regions. The stand-in relay has one region, this machine ("local"): probes go
    /// over UDP to an echo on the relay's address and the round trips and losses are reported.
    public sealed class QosService
    {
        internal const string LocalRegion = "local";
        const int Probes = 10;

        public static QosService Instance { get; } = new QosService();

        public async Task<IList<QosResult>> GetSortedQosResultsAsync(string service, IList<string> regions)
        {
            if (!AuthenticationService.Instance.IsSignedIn) throw new InvalidOperationException("The player is not signed in to Unity Services.");
            if (regions != null && regions.Count > 0 && !regions.Contains(LocalRegion)) return new List<QosResult>();
            var measured = await Task.Run(Measure);
            return new List<QosResult> { measured };
        }

        static QosResult Measure()
        {
            var ip = Unity.Services.Multiplayer.RelayAllocations.Address();
            using var echo = new UdpClient(new IPEndPoint(ip, 0));
            using var probe = new UdpClient(new IPEndPoint(ip, 0));
            probe.Client.ReceiveTimeout = 500;
            var to = (IPEndPoint)echo.Client.LocalEndPoint;
            var echoing = Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < Probes; i++)
                    {
                        IPEndPoint from = null;
                        var data = echo.Receive(ref from);
                        echo.Send(data, data.Length, from);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            });
            var watch = System.Diagnostics.Stopwatch.StartNew();
            double total = 0;
            int answered = 0;
            for (int i = 0; i < Probes; i++)
            {
                var sent = watch.Elapsed.TotalMilliseconds;
                probe.Send(BitConverter.GetBytes(i), 4, to);
                try
                {
                    IPEndPoint from = null;
                    probe.Receive(ref from);
                    total += watch.Elapsed.TotalMilliseconds - sent;
                    answered++;
                }
                catch (SocketException) { }
            }
            echo.Close();
            return new QosResult(LocalRegion, answered > 0 ? (int)Math.Round(total / answered) : 9999, (Probes - answered) / (float)Probes);
        }
    }
}

